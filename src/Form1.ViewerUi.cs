using System.Diagnostics;
using System.Threading.Channels;

namespace EndpointPilot;

partial class Form1
{
    /// <summary>
    /// Mostra no visualizador da sessão uma imagem recebida do servidor: o quadro completo, quando existe,
    /// e as regiões alteradas. As imagens são libertadas depois de aplicadas ou se a sessão já terminou.
    /// </summary>
    private Task DisplayFrameInSessionAsync(
        ViewerSession session,
        Bitmap? full,
        List<(Rectangle Bounds, Bitmap Image)> regions)
    {
        // Continuations run asynchronously so the awaiting code does not resume inline inside the
        // UI callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Idempotent: full is nulled and the list cleared, so a second call disposes nothing
        // twice.
        void ReleaseFrames()
        {
            full?.Dispose();
            full = null;
            foreach (var region in regions)
            {
                region.Image.Dispose();
            }

            regions.Clear();
        }

        // Both callbacks release the images and complete the task, so the caller never waits
        // forever.
        RunOnUiThread(() =>
        {
            // A cancelled session drops the frame and completes normally rather than as cancelled.
            if (session.Token.IsCancellationRequested)
            {
                ReleaseFrames();
                completion.TrySetResult();
                return;
            }

            try
            {
                if (full is not null)
                {
                    // The viewer is created on the first full frame; regions arriving before it
                    // exists are only disposed.
                    session.Viewer ??= CreateDesktopViewer(session);
                    session.Viewer.DisplayFrame(full);
                    // O visualizador fica com o quadro.
                    full = null;
                }

                var viewer = session.Viewer;
                if (viewer is not null)
                {
                    viewer.SetRemoteCursor(session.RemoteCursorId);
                    viewer.ApplyRegions(regions);
                }

                // The regions are disposed here, so ApplyRegions must not keep references to their
                // bitmaps.
                ReleaseFrames();
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                ReleaseFrames();
                // Images are released before the error reaches the awaiting caller.
                completion.TrySetException(exception);
            }
        }, () =>
        {
            ReleaseFrames();
            completion.TrySetResult();
        });

        return completion.Task;
    }

    /// <summary>
    /// Recebe os ficheiros copiados na área de transferência do computador remoto para uma pasta temporária local
    /// e coloca-os, todos de uma vez, na área de transferência do visualizador.
    /// </summary>
    private async Task ReceiveHostClipboardFilesAsync(ViewerSession session, RemoteTransfer.HostClipboardManifest manifest)
    {
        var entries = manifest.Entries;
        var omissionSummary = DescribeClipboardOmissions(manifest);

        if (entries.Length == 0)
        {
            // Tudo omitido: mostra apenas o motivo, se houver.
            if (omissionSummary.Length > 0)
            {
                SetStatus(omissionSummary);
                SetViewerProgress(session, omissionSummary, 100);
            }

            return;
        }

        // Captured before any download starts and handed over with the received paths.
        var startSequence = RemoteDesktopViewerForm.LocalClipboardSequence;

        // The using declaration disposes this source after the finally block below has run
        // EndClipboardDownload.
        using var cancellation = session.BeginClipboardDownload();
        var transferToken = cancellation.Token;
        // Folders are excluded from the file count used for progress.
        var totalFiles = entries.Count(entry => !entry.IsFolder);
        long totalBytes = manifest.TotalBytes;
        var doneFiles = 0;
        long receivedBytes = 0;
        var lastPercent = -1;
        var lastText = string.Empty;

        // Armazenamento temporário desta receção.
        string? root = null;
        // Os ficheiros foram colocados na área de transferência.
        var completed = false;
        // A mensagem final fica visível no visualizador.
        var progressKept = false;

        try
        {
            try
            {
                // Acquired outside the inner try, so the slot is released only if it was actually
                // obtained.
                await session.AcquireDownloadSlotAsync(transferToken);

                try
                {
                    // Checked before creating any folder; the early return keeps the message
                    // visible.
                    var freeSpace = FindInsufficientFreeSpace(totalBytes);

                    if (freeSpace is not null)
                    {
                        var message = Loc.F(
                            "Sem espaço livre para receber os ficheiros copiados ({0} necessários, {1} livres).",
                            FileTransferForm.FormatSize(totalBytes),
                            FileTransferForm.FormatSize(freeSpace.Value));
                        SetStatus(message);
                        SetViewerProgress(session, message, 100);
                        progressKept = true;
                        return;
                    }

                    // A new folder per reception, so an earlier bundle still on the clipboard is
                    // never overwritten.
                    root = Path.Combine(ViewerSession.HostClipboardRoot, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(root);

                    // Nomes já usados numa pasta (o Windows não distingue maiúsculas de minúsculas).
                    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Caminho local de cada item de primeiro nível, pela ordem da área de transferência do host.
                    var pathsByIndex = new Dictionary<int, string>();

                    foreach (var entry in entries)
                    {
                        var parts = SplitRelativePath(entry.RelativePath);
                        // Entries whose relative path yields no parts are skipped.
                        if (parts.Length == 0)
                        {
                            continue;
                        }

                        // Cada item copiado recebe a sua própria pasta, para que nomes iguais não se misturem.
                        var clipboardRoot = Path.Combine(root, entry.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        // The first entry of each index wins, recording its top-level item
                        // (parts[0]) for the clipboard.
                        pathsByIndex.TryAdd(entry.Index, Path.Combine(clipboardRoot, parts[0]));

                        var target = Path.Combine(new[] { clipboardRoot }.Concat(parts).ToArray());

                        if (entry.IsFolder)
                        {
                            Directory.CreateDirectory(target); // pasta vazia também embarca
                            continue;
                        }

                        // Never null, because target has at least clipboardRoot plus one part.
                        var parent = Path.GetDirectoryName(target)!;
                        Directory.CreateDirectory(parent);

                        RemoteDownload download = new RemoteDownload(parent, usedNames, ReportStatus, ReportBytes);
                        try
                        {
                            await session.RunDownloadAsync(download, entry.HostPath, transferToken);
                            // Counted only after the download finishes without throwing.
                            doneFiles++;
                        }
                        finally
                        {
                            // Disposed even when the download throws.
                            download.Dispose();
                        }
                    }

                    // Only top-level items that exist on disk are offered to the clipboard.
                    string[] received = pathsByIndex.Values
                        .Where(path => File.Exists(path) || Directory.Exists(path))
                        .ToArray();

                    if (received.Length > 0)
                    {
                        var bundleRoot = root;
                        TaskCompletionSource<bool> clipboardCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);

                        RunOnUiThread(() =>
                        {
                            var viewer = session.Viewer;
                            // False when there is no viewer or the apply fails; the fallback
                            // callback also reports false.
                            clipboardCompleted.TrySetResult(
                                viewer is not null
                                && viewer.ApplyHostClipboardFiles(received, startSequence));
                        }, () => clipboardCompleted.TrySetResult(false));

                        // A true result keeps the folder out of the cleanup below; the session
                        // then owns it.
                        completed = await clipboardCompleted.Task;
                        if (completed)
                        {
                            // A pasta fica guardada enquanto os ficheiros estiverem na área de transferência.
                            session.ReplaceHostClipboardFolder(bundleRoot);

                            // Deixa claro que o resto não veio.
                            if (omissionSummary.Length > 0)
                            {
                                SetStatus(omissionSummary);
                                SetViewerProgress(session, omissionSummary, 100);
                                progressKept = true;
                            }
                        }
                    }
                }
                finally
                {
                    session.ReleaseDownloadSlot();
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or TimeoutException or ChannelClosedException)
            {
                // Only the current reception reports an interruption; a superseded one stays
                // silent.
                if (session.IsCurrentClipboardDownload(cancellation))
                {
                    ReportStatus(Loc.T("Receção interrompida."));
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.ToString());
                ReportStatus(Loc.T("Não foi possível receber o ficheiro."));
            }
        }
        finally
        {
            // Apaga o armazenamento apenas quando a colagem não concluiu com sucesso.
            if (!completed && root is not null)
            {
                ViewerSession.TryDeleteFolder(root);
            }

            // Limpa a etiqueta, a menos que já tenha sido substituída por uma receção mais recente.
            if (!progressKept && session.IsCurrentClipboardDownload(cancellation))
            {
                SetViewerProgress(session, string.Empty, -1);
            }

            session.EndClipboardDownload(cancellation);
        }

        // Percentagem pelos bytes recebidos e, à falta do total, pelos ficheiros concluídos.
        int ProgressPercent()
        {
            // Without a byte total, progress is by files: 3 of 4 done gives 75; the cap of 99
            // leaves 100 for final messages.
            if (totalBytes <= 0)
            {
                return totalFiles <= 0 ? 0 : Math.Min(99, doneFiles * 100 / totalFiles);
            }

            // Read atomically to pair with Interlocked.Add; 512 of 2048 bytes gives 25.
            return (int)Math.Min(99L, Interlocked.Read(ref receivedBytes) * 100 / totalBytes);
        }

        // Mostra o estado de um ficheiro na janela principal, no explorador de ficheiros e no visualizador.
        void ReportStatus(string text)
        {
            lastText = text;
            SetStatus(text);
            session.FileTransfer?.SetStatus(text);

            // Receptions with no files show no percentage.
            if (totalFiles > 0)
            {
                lastPercent = ProgressPercent();
                SetViewerProgress(session, text, lastPercent);
            }
        }

        // Soma os bytes recebidos e atualiza a barra de progresso quando a percentagem muda.
        void ReportBytes(long count)
        {
            Interlocked.Add(ref receivedBytes, count);

            var percent = ProgressPercent();
            // Without a byte total, byte reports do not move the bar; file-count progress comes
            // from ReportStatus.
            if (totalBytes <= 0 || percent == lastPercent)
            {
                return;
            }

            lastPercent = percent;
            SetViewerProgress(session, lastText, percent);
        }
    }
}
