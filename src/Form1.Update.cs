/*
 * Downloads the update held in _availableUpdate, replaces the running executable with it, starts
 * the new copy and exits this process. Manual runs ask first and report failures in message boxes.
 * Automatic runs skip when a host or viewer session is active and fail silently. _updateInstalling
 * and the disabled update button stop a second install until the finally block resets them, and
 * every early return inside the try passes through that block.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace EndpointPilot;

partial class Form1
{
    /// <summary>
    /// Instala a versão publicada mais recente, com confirmação quando a ação parte do botão visível.
    /// O EndpointPilot reinicia depois de substituir o executável.
    /// </summary>
    /// <param name="automatic">Ao abrir o programa, sem confirmação nem mensagens se a rede falhar.</param>
    /// <param name="remoteRequest">Pedido feito remotamente.</param>
    private async Task InstallUpdateAsync(bool automatic, bool remoteRequest = false)
    {
        // Read once into a local, so a later clear of _availableUpdate does not affect this run.
        // The guard also stops a second run while an install is in progress.
        var update = _availableUpdate;
        if (update is null || _updateInstalling || _updateButton is null)
        {
            return;
        }

        // A session counts as running when there is a host session or at least one viewer session.
        var isRunning = _hostSession is not null || _viewerSessions.Count > 0;
        if (!automatic)
        {
            var question = Loc.F("Está disponível a versão {0}.\r\n\r\n", update.Version)
                + Loc.T("O EndpointPilot vai reiniciar para atualizar.");
            if (isRunning)
            {
                question += Loc.T("\r\n\r\nA sessão em curso será terminada.");
            }

            if (MessageBox.Show(
                this,
                question + Loc.T("\r\n\r\nContinuar?"),
                Loc.T("Atualização"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }
        else if (isRunning)
        {
            // Durante uma sessão não se instala automaticamente; uma nova tentativa ocorre na abertura
            // seguinte.
            return;
        }

        // ProcessPath can be null. IsUpdatableExecutable decides whether this path can be updated,
        // and the later executable! uses come only after that check has passed.
        var executable = Environment.ProcessPath;
        if (!IsUpdatableExecutable(executable))
        {
            if (!automatic)
            {
                MessageBox.Show(this, Loc.T("Não é possível atualizar a partir desta versão do programa."), Loc.T("Atualização"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return;
        }

        _updateInstalling = true;
        _updateButton.Enabled = false;
        var previousStatus = _statusLabel.Text;
        // A new token source for each attempt; its token is the cancellation passed to the
        // download.
        _updateCancellation = new CancellationTokenSource();

        // Ficheiro temporário em AppData do utilizador: não obriga a gravar na pasta da instalação.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EndpointPilot",
            "update");
        // The file is named after the version, so downloading the same version again writes to the
        // same path.
        var downloadPath = Path.Combine(directory, $"EndpointPilot-{update.Version}.exe");

        try
        {
            // Progress<T> posts to the context it was created on, so SetStatus runs on the UI
            // thread. P0 shows a fraction as a whole percentage, for example 0.42 as 42%.
            var progress = new Progress<double>(value =>
            {
                SetStatus(Loc.F("A descarregar a atualização… {0:P0}", value));
            });

            SetStatus(Loc.T("A descarregar a atualização…"));
            var downloaded = await GetUpdateClient().DownloadAsync(downloadPath, progress, _updateCancellation.Token);
            // If the form began closing during the download, the method stops without replacing
            // the executable or restarting.
            if (_isClosing)
            {
                return;
            }

            // Checks the version actually downloaded. An equal or older one clears the pending
            // update, refreshes the button and restores the earlier status.
            if (downloaded.Version <= UpdateClient.CurrentVersion)
            {
                // Entretanto foi publicada uma versão igual ou anterior.
                _availableUpdate = null;
                ShowUpdateButton();
                SetStatus(previousStatus);
                return;
            }

            SetStatus(Loc.T("A instalar a atualização…"));

            // Durante o descarregamento pode ter começado uma sessão: a instalação automática fica
            // para o próximo arranque em vez de terminar o trabalho do utilizador.
            if (automatic && (_hostSession is not null || _viewerSessions.Count > 0))
            {
                SetStatus(previousStatus);
                return;
            }

            // On failure, the downloaded file is left in place. In manual mode its path is shown
            // so the executable can be replaced by hand.
            if (!TryReplaceExecutable(executable, downloadPath, out var failure))
            {
                SetStatus(previousStatus);
                if (!automatic)
                {
                    MessageBox.Show(
                        this,
                        Loc.F("Não foi possível instalar a atualização automaticamente.\r\n\r\n{0}\r\n\r\nO ficheiro novo ficou em:\r\n{1}\r\n\r\nFeche o EndpointPilot e substitua {2} por esse ficheiro.", failure, downloadPath, executable!),
                        Loc.T("Atualização"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                return;
            }

            try
            {
                // The new process gets RestartAfterArgument followed by this process's id, then
                // optional flags.
                var restart = new ProcessStartInfo(executable!) { UseShellExecute = false };
                restart.ArgumentList.Add(RestartAfterArgument);
                restart.ArgumentList.Add(Environment.ProcessId.ToString());
                if (remoteRequest)
                {
                    restart.ArgumentList.Add(DeferElevationArgument);
                }

                // The startup flag is added for automatic runs that are not remote, or for remote
                // ones while the window is hidden. For example, an automatic remote request with
                // the window visible gets no startup flag.
                if (automatic && (!remoteRequest || !Visible))
                {
                    restart.ArgumentList.Add(WindowsStartupRegistration.StartupArgument);
                }

                // The returned Process handle is disposed at once; this process does not wait for
                // the new instance.
                Process.Start(restart)?.Dispose();
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                LogError(exception);
                if (!automatic)
                {
                    MessageBox.Show(
                        this,
                        Loc.F("A atualização foi instalada, mas não foi possível reiniciar a aplicação automaticamente.\r\n\r\n{0}\r\n\r\nAbra o EndpointPilot novamente.", exception.Message),
                        Loc.T("Atualização"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            // Reached even when the restart failed, because the executable has already been
            // replaced.
            ExitApplication();
        }
        catch (OperationCanceledException)
        {
            // Programa a fechar ou descarregamento cancelado.
        }
        catch (CertificateChangedException)
        {
            // The changed server identity stops the install. Only manual runs show the message
            // asking the user to sign in again.
            SetStatus(previousStatus);
            if (!automatic)
            {
                MessageBox.Show(
                    this,
                    Loc.T("A atualização foi bloqueada por segurança: a identidade do servidor mudou.\r\n\r\n")
                        + Loc.T("Inicie sessão novamente para confirmar."),
                    Loc.T("Atualização"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch (UpdateException failure)
        {
            SetStatus(previousStatus);
            if (!automatic)
            {
                MessageBox.Show(this, failure.Message, Loc.T("Atualização"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Cleared on every exit path, while the button stays disabled if the form is closing.
            _updateInstalling = false;
            if (!_isClosing)
            {
                _updateButton.Enabled = true;
            }
        }
    }
}
