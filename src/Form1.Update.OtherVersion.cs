/*
 * Installs an announced update from the form. A manual run asks the user to confirm first, while
 * an automatic run gives up quietly if a hosting or viewing session is active. The new executable
 * is downloaded into a per-user folder, with progress shown in the status label, and then swapped
 * in for the running executable. A new process is started with restart arguments and the current
 * one exits. The _updateInstalling flag and the update button block a second run while one is in
 * progress, and _isClosing is checked after the await so a closing form is left alone. Failures
 * restore the earlier status text, and a dialog is shown only for manual runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EndpointPilot
{
    public partial class Form1 : Form
    {
        /// <summary>Downloads the announced update, replaces the running executable and restarts.
        /// Automatic runs never interrupt an active session and stay silent on failure.</summary>
        private async Task InstallUpdateAsync(bool automatic, bool remoteRequest)
        {
            // Reading the field once keeps the same update object in use across the await, even
            // though the field itself can be cleared further down.
            UpdateInfo update = _availableUpdate;
            // A run that is already in progress makes any second trigger, whether a click or an
            // automatic check, return at once.
            if (update == null || _updateInstalling || _updateButton == null)
                return;

            // A session counts as active when this machine is hosting or when at least one viewer
            // session is open.
            bool sessionActive = _hostSession != null || _viewerSessions.Count > 0;
            if (!automatic)
            {
                string message = $"Está disponível a versão {update.Version} (instalada: {UpdateClient.CurrentVersion}).\r\n\r\n"
                    + "A atualização será descarregada e o EndpointPilot reiniciará para a instalar.";
                if (sessionActive)
                    message += "\r\n\r\nExiste uma sessão em curso que será terminada.";

                if (MessageBox.Show(this, message + "\r\n\r\nContinuar?", "Atualização",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            else if (sessionActive)
            {
                return;
            }

            string executablePath = Environment.ProcessPath;
            // When the running path is rejected, a manual run explains this to the user and an
            // automatic run returns without a message.
            if (!IsUpdatableExecutable(executablePath))
            {
                if (!automatic)
                    MessageBox.Show(this, "A atualização automática só funciona com a aplicação instalada (EndpointPilot.exe).",
                        "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The guard is set and the button disabled before the first await, and the finally
            // block undoes both.
            _updateInstalling = true;
            _updateButton.Enabled = false;
            string previousStatus = _statusLabel.Text;
            _updateCancellation = new CancellationTokenSource();
            string downloadPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EndpointPilot", "update", $"EndpointPilot-{update.Version}.exe");

            try
            {
                // Progress<T> is created on the UI thread, so its callbacks post back there, and
                // P0 shows a fraction such as 0.42 as a whole percentage.
                var progress = new Progress<double>(value =>
                    SetStatus($"A descarregar a atualização… {value:P0}"));
                SetStatus("A descarregar a atualização…");
                // The server's answer can differ from the announcement, so the version is taken
                // from the downloaded update, not from update.Version.
                UpdateInfo downloaded = await GetUpdateClient().DownloadAsync(downloadPath, progress, _updateCancellation.Token);
                if (_isClosing)
                    return;

                // When the download turns out to be no newer than the running build, the
                // announcement is dropped and the button refreshed instead of installing.
                if (downloaded.Version <= UpdateClient.CurrentVersion)
                {
                    _availableUpdate = null;
                    ShowUpdateButton();
                    SetStatus(previousStatus);
                    return;
                }

                SetStatus("A instalar a atualização…");
                // A session may have started during the download, so automatic runs check again
                // here before touching the executable.
                if (automatic && (_hostSession != null || _viewerSessions.Count > 0))
                {
                    SetStatus(previousStatus);
                    return;
                }

                // On failure the downloaded file stays at downloadPath, and a manual run tells the
                // user to replace the executable by hand.
                if (!TryReplaceExecutable(executablePath, downloadPath, out string error))
                {
                    SetStatus(previousStatus);
                    if (!automatic)
                        MessageBox.Show(this,
                            $"Não foi possível instalar a atualização automaticamente.\r\n\r\n{error}\r\n\r\n"
                            + $"O ficheiro novo ficou em:\r\n{downloadPath}\r\n\r\nFeche o EndpointPilot e substitua {executablePath} por esse ficheiro.",
                            "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    var startInfo = new ProcessStartInfo(executablePath) { UseShellExecute = false };
                    // The new instance receives the restart marker followed by this process's id.
                    startInfo.ArgumentList.Add(RestartAfterArgument);
                    startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
                    if (remoteRequest)
                        startInfo.ArgumentList.Add(DeferElevationArgument);
                    // Example: an automatic update that came from a remote request while the
                    // window is visible restarts without the startup argument, and every other
                    // automatic update passes it.
                    if (automatic && (!remoteRequest || !Visible))
                        startInfo.ArgumentList.Add(WindowsStartupRegistration.StartupArgument);
                    // Only the handle of the started process is released here; the child keeps
                    // running.
                    Process.Start(startInfo)?.Dispose();
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                {
                    if (!automatic)
                        MessageBox.Show(this,
                            "A atualização foi instalada, mas não foi possível reiniciar a aplicação automaticamente.\r\n\r\n"
                            + ex.Message + "\r\n\r\nAbra o EndpointPilot novamente.",
                            "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The executable has already been replaced at this point, so the app exits even
                // when the restart failed.
                ExitApplication();
            }
            catch (OperationCanceledException)
            {
            }
            catch (CertificateChangedException)
            {
                // A changed server certificate rejects the update; the downloaded file is not
                // installed and the status text goes back to what it was.
                SetStatus(previousStatus);
                if (!automatic)
                    MessageBox.Show(this,
                        "O certificado do servidor mudou desde a primeira ligação, por isso a atualização foi recusada por segurança.\r\n\r\n"
                        + "Se o servidor foi reinstalado de propósito, inicie sessão novamente e confirme o novo certificado.",
                        "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (UpdateException ex)
            {
                SetStatus(previousStatus);
                if (!automatic)
                    MessageBox.Show(this, ex.Message, "Atualização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This runs on every path, including cancellation, so a later update attempt can
                // start again.
                _updateInstalling = false;
                if (!_isClosing)
                    _updateButton.Enabled = true;
            }
        }
    }
}
