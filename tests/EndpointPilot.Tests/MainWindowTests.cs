using System.Reflection;

namespace EndpointPilot.Tests;

// The main window tests share one settings file, Loc's language and the Windows Forms driver, so
// they run alone.
[CollectionDefinition("MainWindow", DisableParallelization = true)]
public sealed class MainWindowCollection;

/// <summary>Waiting and modal-dialog steps over MainWindow (MainWindowSessionTests.cs).</summary>
internal static class MainWindowDriver
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>For actions that open a modal dialog: returns at once.</summary>
    public static void Post(this MainWindow window, Action action) => window.Form.BeginInvoke(action);

    /// <summary>Waits until the condition holds on the UI thread.</summary>
    public static void WaitUntil(this MainWindow window, Func<bool> condition, string what = "the main window")
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!window.Ui(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what + "; open: "
                + window.Ui(() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(form => form.Text))));
            Thread.Sleep(50);
        }
    }

    /// <summary>The open window (dialog) with this title, once it is shown.</summary>
    public static Form WaitForForm(this MainWindow window, string title)
    {
        Form? found = null;
        window.WaitUntil(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Text == title && form.Visible)) is not null, title);
        window.Dialogs.Add(found!);
        return found!;
    }

    /// <summary>The first control under root (depth first) that matches, or null.</summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T control && match(control)) return control;
            if (Find(child, match) is { } found) return found;
        }
        return null;
    }
}

[Collection("MainWindow")]
public class MainWindowTests
{
    static void Click(Control root, string text) => MainWindowDriver.Find<Button>(root, button => button.Text == text)!.PerformClick();
    static void Type(Control root, string accessibleName, string text) => MainWindowDriver.Find<TextBox>(root, box => box.AccessibleName == accessibleName)!.Text = text;

    static Form OpenSettings(MainWindow window)
    {
        window.Post(() => MainWindowDriver.Find<Button>(window.Form, button => button.AccessibleName == "Definições")!.PerformClick());
        return window.WaitForForm("Definições");
    }

    [Fact]
    public void WindowOpensShowingTheAccessCode()
    {
        var code = AppSettings.Load().RelayCode;
        using var window = new MainWindow();
        window.WaitUntil(() => window.Form.Visible && MainWindowDriver.Find<Label>(window.Form, label => label.Text == code)?.Visible == true);
        Assert.StartsWith("EndpointPilot v", window.Ui(() => window.Form.Text));
    }

    [Fact]
    public void SettingsAreSavedAndTheLanguageSwitchesAtOnce()
    {
        try
        {
            using var window = new MainWindow();
            var settings = OpenSettings(window);
            window.Ui(() =>
            {
                MainWindowDriver.Find<CheckBox>(settings, box => box.Text == "Minimizar o programa quando alguém estiver ligado")!.Checked = false;
                settings.Controls.OfType<ComboBox>().Last().SelectedIndex = 1;
                Click(settings, "Guardar");
            });
            window.WaitUntil(() => MainWindowDriver.Find<Label>(window.Form, label => label.Text == "Share my screen") is not null);
            Assert.NotNull(window.Ui(() => MainWindowDriver.Find<Button>(window.Form, button => button.Text == "Connect")));
            var saved = AppSettings.Load();
            Assert.Equal(("en", false), (saved.Language, saved.MinimizeHostWindowWhenConnected));
        }
        finally
        {
            var settings = AppSettings.Load();
            settings.Language = Loc.Portuguese;
            settings.MinimizeHostWindowWhenConnected = true;
            settings.Save();
            Loc.Initialize(Loc.Portuguese);
        }
    }

    [Fact]
    public void AppPasswordIsSetAskedAtStartAndRemoved()
    {
        using (var window = new MainWindow())
        {
            var settings = OpenSettings(window);
            window.Post(() => Click(settings, "Definir senha de acesso"));
            var dialog = window.WaitForForm("Definir senha | EndpointPilot");
            window.Ui(() =>
            {
                Type(dialog, "Nova senha", "segredo-123");
                Type(dialog, "Confirmar senha", "segredo-123");
                Click(dialog, "Definir senha");
            });
            window.WaitUntil(() => MainWindowDriver.Find<Label>(settings, label => label.Text == "Senha ativa ao abrir o EndpointPilot.") is not null);
            window.Ui(() => Click(settings, "Cancelar"));
        }
        Assert.True(AppSettings.Load().HasAppPassword);

        using (var window = new MainWindow())
        {
            var unlock = window.WaitForForm("Desbloquear | EndpointPilot");
            window.Ui(() =>
            {
                Type(unlock, "Senha de acesso", "segredo-123");
                Click(unlock, "Desbloquear");
            });
            window.WaitUntil(() => window.Form.Visible && window.Form.Opacity == 1);
            var settings = OpenSettings(window);
            window.Post(() => Click(settings, "Alterar ou remover senha"));
            var dialog = window.WaitForForm("Alterar senha | EndpointPilot");
            window.Ui(() =>
            {
                Type(dialog, "Senha atual", "segredo-123");
                Click(dialog, "Remover senha");
            });
            window.WaitUntil(() => MainWindowDriver.Find<Label>(settings, label => label.Text == "Sem senha ao abrir o EndpointPilot.") is not null);
            window.Ui(() => Click(settings, "Cancelar"));
        }
        Assert.False(AppSettings.Load().HasAppPassword);
    }

    [Fact]
    public void RecentConnectionIsRecordedAndReused()
    {
        using var window = new MainWindow();
        window.Call("RecordOutgoingConnection", new ViewerSession("abcd2345ef", false, null), "PC da Ana");
        var recent = AppSettings.Load().RecentConnections.First();
        Assert.Equal(("PC da Ana", "ABCD2345EF", true), (recent.Name, recent.Code, recent.Outgoing));
        // A click on the first row dials its code again.
        var list = window.Get<RecentConnectionList>("_recentList");
        window.Ui(() => typeof(RecentConnectionList).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(list, [new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0)]));
        window.WaitUntil(() => window.Get<TextBox>("_remoteAddressTextBox").Text == "ABCD2345EF");
    }
}
