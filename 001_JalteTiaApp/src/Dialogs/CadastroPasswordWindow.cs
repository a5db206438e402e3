/*
 * Prompts for a masked cadastro password. Export mode adds a confirmation box and stricter checks.
 * Continue runs Accept, which either shows the first failing rule in the error line or stores
 * Password and closes. Cancel, or closing the window another way, leaves Password null, so callers
 * can tell an abort from an entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Masked password prompt for cadastro files.  Import prompts once;
/// export confirms the password twice.
/// </summary>
public sealed class CadastroPasswordWindow : UmbrellaWindow
{
    private readonly TextBox _pass, _confirm;
    private readonly TextBlock _error;

    /// <summary>
    /// Stays null unless Accept passes validation.
    /// </summary>
    public string? Password { get; private set; }

    public CadastroPasswordWindow(bool export)
    {
        _pass = new TextBox
        {
            Name = "CadastroPassword", PasswordChar = '•',
            Width = 260, HorizontalAlignment = HorizontalAlignment.Left,
        };
        // This box is created in both modes but is only added to the layout when exporting.
        _confirm = new TextBox
        {
            Name = "CadastroPasswordConfirm", PasswordChar = '•',
            Width = 260, HorizontalAlignment = HorizontalAlignment.Left,
        };
        _error = new TextBlock
        {
            Name = "CadastroPasswordError", TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        // The error colour is bound to a resource rather than copied, so it follows later changes
        // to that resource.
        _error.Bind(TextBlock.ForegroundProperty,
            this.GetResourceObservable("SemanticDangerBrush"));

        Title = export ? "Exportar cadastro" : "Cadastro do responsável";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        DialogFooter footer = new("Continuar",
            "Cancelar", 88, true);
        footer.Ok.Click += (_, _) => Accept(export);
        footer.Cancel.Click += (_, _) => Close();

        StackPanel body = new()
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = export
                        ? "O arquivo será exportado criptografado. A " +
                          "senha NÃO é guardada em lugar nenhum — anote-a " +
                          "aqui e entregue ao destinatário pelo mesmo canal " +
                          "do arquivo."
                        : "Informe a senha deste arquivo para desbloquear " +
                          "o cadastro. Cada arquivo tem sua própria senha.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock { Text = "Senha" },
                _pass,
            },
        };
        if (export)
        {
            body.Children.Add(new TextBlock { Text = "Confirmar" });
            body.Children.Add(_confirm);
        }
        body.Children.Add(_error);
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel
        {
            Children =
            {
                footer,
                new Border { Padding = new Thickness(16), Child = body },
            },
        };
        // The password box gets focus once the window is open, so the user can type right away.
        Opened += (_, _) => _pass.Focus();
    }

    private void Accept(bool export)
    {
        string pass = _pass.Text ?? string.Empty;
        // The checks run in order and only the first failure is shown. For example, export with
        // "abc" reports the length rule even if the confirmation differs. When importing, only
        // emptiness is checked, because a file's existing password may be shorter than 6.
        string? error =
            pass.Length == 0
                ? "Informe uma senha."
                : export && pass.Length < 6
                    ? "A senha deve ter pelo menos 6 caracteres."
                    : export && pass != (_confirm.Text ?? string.Empty)
                        ? "A confirmação não confere."
                        : null;
        if (error is not null)
        {
            _error.Text = error;
            _error.IsVisible = true;
            return;
        }
        Password = pass;
        Close();
    }
}
