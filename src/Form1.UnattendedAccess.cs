/*
 * Shows a modal window that enables unattended access with a new password or disables it, and
 * tells the caller whether the stored policy changed. The Save and Disable handlers both call
 * ConfirmUnattendedAccessChange first and then _settings.SetUnattendedAccess; only a successful
 * call sets the captured changed flag and closes the window. A failed save shows an error and
 * keeps the window open. Cancel simply closes it, so the method returns true only after a stored
 * change.
 */
namespace EndpointPilot;

public partial class Form1 : Form
{
    /// <summary>
    /// Apresenta o acesso sem supervisão. Devolve <c>true</c> se a política foi alterada.
    /// </summary>
    internal bool ShowUnattendedAccessDialog(Form owner)
    {
        using var dialog = new Form
        {
            Text = Loc.T("Acesso sem supervisão"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(480, 324)
        };

        // Captured by both handlers and returned after ShowDialog; it stays false on Cancel, on a
        // declined confirmation and on a failed save.
        var changed = false;

        var descriptionLabel = new Label
        {
            Text = Loc.T("Com o acesso sem supervisão, quem tiver o código e a senha deste computador pode iniciar a sua sessão a qualquer momento, sem que o utilizador local seja consultado."),
            AutoSize = false,
            Left = 16,
            Top = 16,
            Width = 448,
            Height = 64
        };

        var passwordLabel = new Label
        {
            Text = Loc.T("Senha para o acesso sem supervisão:"),
            AutoSize = false,
            Left = 16,
            Top = 132,
            Width = 448
        };

        // Both password boxes start empty, so the stored password is never shown and Save always
        // stores the newly typed one. The length cap is eight times the minimum length.
        var newPasswordTextBox = new TextBox
        {
            Left = 16,
            Top = 156,
            Width = 448,
            PasswordChar = '*',
            MaxLength = MinimumPasswordLength * 8
        };

        var confirmLabel = new Label
        {
            Text = Loc.T("Confirmar a senha:"),
            AutoSize = false,
            Left = 16,
            Top = 192,
            Width = 448
        };

        var confirmPasswordTextBox = new TextBox
        {
            Left = 16,
            Top = 216,
            Width = 448,
            PasswordChar = '*',
            MaxLength = MinimumPasswordLength * 8
        };

        // The text is chosen once from the current state. Any successful change closes the window,
        // so the label is never refreshed.
        var statusLabel = new Label
        {
            Text = _settings.UnattendedAccessEnabled
                ? Loc.T("Está definida uma senha para este acesso.")
                : Loc.T("Sem senha, não é possível ativar o acesso sem supervisão."),
            AutoSize = false,
            Left = 16,
            Top = 252,
            Width = 448,
            Height = 24
        };

        var saveButton = new Button
        {
            Text = Loc.T("Guardar"),
            Left = 336,
            Top = 286,
            Width = 128,
            Height = 30
        };

        var cancelButton = new Button
        {
            Text = Loc.T("Cancelar"),
            Left = 200,
            Top = 286,
            Width = 128,
            Height = 30,
            DialogResult = DialogResult.Cancel
        };

        // Informa o utilizador quando a definição não pôde ser guardada, em vez de fechar em silêncio.
        void ShowSaveError()
        {
            MessageBox.Show(
                dialog,
                Loc.T("Não foi possível guardar a definição. Verifique as permissões desta conta e tente novamente."),
                Loc.T("Erro ao guardar"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        void SaveUnattendedAccess(object? sender, EventArgs e)
        {
            // Confirmation comes before validation, so a declined prompt returns without checking
            // the fields.
            if (!ConfirmUnattendedAccessChange(dialog))
            {
                return;
            }

            // Length counts the raw UTF-16 characters without trimming, so spaces count toward the
            // minimum.
            if (newPasswordTextBox.Text.Length < MinimumPasswordLength)
            {
                MessageBox.Show(dialog, Loc.T("A senha deve ter pelo menos 8 caracteres."), Loc.T("Senha demasiado curta"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                newPasswordTextBox.Focus();
                return;
            }

            // Ordinal comparison, so any difference in case counts as a mismatch. Only the
            // confirmation box is cleared, so the user retypes just that one.
            if (!string.Equals(newPasswordTextBox.Text, confirmPasswordTextBox.Text, StringComparison.Ordinal))
            {
                MessageBox.Show(dialog, Loc.T("As senhas não coincidem."), Loc.T("Confirmação inválida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                confirmPasswordTextBox.Clear();
                confirmPasswordTextBox.Focus();
                return;
            }

            // On a false return, changed stays false and the window stays open after the error.
            if (!_settings.SetUnattendedAccess(true, newPasswordTextBox.Text))
            {
                ShowSaveError();
                return;
            }

            changed = true;
            dialog.Close();
        }

        void DisableUnattendedAccess(object? sender, EventArgs e)
        {
            if (!ConfirmUnattendedAccessChange(dialog))
            {
                return;
            }

            // Disabling passes null in place of a password.
            if (!_settings.SetUnattendedAccess(false, null))
            {
                ShowSaveError();
                return;
            }

            changed = true;
            dialog.Close();
        }

        saveButton.Click += SaveUnattendedAccess;
        cancelButton.Click += (sender, e) => dialog.Close();

        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;
        dialog.Controls.Add(descriptionLabel);
        dialog.Controls.Add(passwordLabel);
        dialog.Controls.Add(newPasswordTextBox);
        dialog.Controls.Add(confirmLabel);
        dialog.Controls.Add(confirmPasswordTextBox);
        dialog.Controls.Add(statusLabel);
        dialog.Controls.Add(saveButton);
        dialog.Controls.Add(cancelButton);

        // The disable button exists only while access is on, and it sits on the bottom row to the
        // left of Cancel.
        if (_settings.UnattendedAccessEnabled)
        {
            var disableButton = new Button
            {
                Text = Loc.T("Desativar o acesso sem supervisão"),
                Left = 16,
                Top = 286,
                Width = 176,
                Height = 30
            };

            disableButton.Click += DisableUnattendedAccess;
            dialog.Controls.Add(disableButton);
        }

        // Modal over the caller's window, which is the settings dialog when opened from there.
        dialog.ShowDialog(owner);
        return changed;
    }
}
