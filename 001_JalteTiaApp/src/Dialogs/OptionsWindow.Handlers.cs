/*
 * Event handlers for the options window. Most of them pass a click to an optional callback on
 * _host and do nothing when that callback is null. The table and stamp model editors return a
 * nullable pair. Only a non-null result replaces both the JSON text and the parsed list, and then
 * that list is refreshed. Small helper classes carry the window plus one value per control, such
 * as a theme index, a database action name, a color key or a task factory, so one handler method
 * can serve many controls. eqp sets _theme's selected index, and eqo recolors the theme swatches
 * from that index.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalteTia.Rendering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using AVBrushes = Avalonia.Media.Brushes;
using JalteTia.Localization;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    private async void CompanyBrand_Click(object sender, RoutedEventArgs e)
    {
        // The callback is read into a local once, so the null check and the call use the same
        // value.
        var companyBrand = _host.CompanyBrand;
        if (companyBrand != null)
            await companyBrand();
    }

    private async void TestMapsKey_Click(object sender, RoutedEventArgs e)
    {
        await TestMapsKeyAsync();
    }

    private async void EditTableModels()
    {
        var tableModels = _host.TableModels;
        if (tableModels != null)
        {
            // The editor gets the current JSON, the current list and this window. A null result
            // keeps nothing and leaves both fields unchanged.
            var result = await tableModels(_tableModelsJson, _tableModels, this);
            if (result.HasValue)
            {
                // Both fields are replaced together, so the JSON and the list stay in step before
                // the list is refreshed.
                _tableModelsJson = result.Value.Item1;
                _tableModels = result.Value.Item2;
                RefreshTableModels();
            }
        }
    }

    private async void EditStampModels()
    {
        var stampModels = _host.StampModels;
        if (stampModels != null)
        {
            // This follows the same flow as the table models: a null result leaves the stamp
            // fields untouched.
            var result = await stampModels(_stampModelsJson, _stampModels, this);
            if (result.HasValue)
            {
                _stampModelsJson = result.Value.Item1;
                _stampModels = result.Value.Item2;
                RefreshStampModels();
            }
        }
    }

    /// <summary>
    /// Holds no per-instance state. The static Func fields hold delegates over the single instance
    /// hFU, and the methods map option tuples to labels or keys, format numbers, build input
    /// controls and test text.
    /// </summary>
    [Serializable]
    private sealed class eqn
    {
        public static Func<(string Key, string Label), string> hFu;
        public static Func<int, string> hFV;
        public static Func<double, string> hFv;
        public static Func<(string Key, string Label), string> hFW;
        public static Func<string, string> hFw;
        public static Func<(string Key, string Label), string> hFX;
        public static Func<string, ComboBox> hFx;
        public static Func<(int Key, string Label), string> hFY;
        public static Func<(int Key, string Label), string> hFy;
        public static Func<(string Key, string Label), string> hFZ;
        public static Func<(string Key, string Label), TextBox> hFz;
        public static Func<Control, IEnumerable<Control>> hfA;
        public static Func<string, bool> hfa;
        public static Func<string, bool> hfB;
        public static Func<string, string> hfb;
        public static Func<KeyValuePair<string, ComboBox>, string> hfC;
        public static Func<KeyValuePair<string, ComboBox>, string> hfc;

        public static readonly eqn hFU = new eqn();

        internal string A((string Key, string Label) item) => item.Label;
        /// <summary>
        /// For 12, the result is "12" followed directly by the localized settings.pixels text, with
        /// no space added.
        /// </summary>
        internal string A(int value) => $"{value}{LocalizationService.GetString("settings.pixels")}";
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so 1.5 becomes "1.5" in any
        /// locale.
        /// </summary>
        internal string A(double value) => value.ToString(CultureInfo.InvariantCulture);
        internal string a((string Key, string Label) item) => item.Label;
        internal string A(string value) => value;
        /// <summary>
        /// The label selector is created on first use and then reused from hFX. The combo box is
        /// named "pick-" plus the key, so key "top" gives "pick-top".
        /// </summary>
        internal ComboBox a(string key) => OptionsWindow.Combo("pick-" + key, LimitLineTypeOptions.Select(hFX ?? (hFX = hFU.B)).ToArray());
        internal string B((string Key, string Label) item) => item.Label;
        internal string A((int Key, string Label) item) => item.Label;
        internal string a((int Key, string Label) item) => item.Label;
        internal string b((string Key, string Label) item) => item.Key;
        /// <summary>
        /// Each text box is named "edit-" plus the option key and gets a width argument of 70.
        /// </summary>
        internal TextBox C((string Key, string Label) item) => OptionsWindow.Input("edit-" + item.Key, 70d);
        /// <summary>
        /// Flattens one level: a WrapPanel yields its direct children, and any other control yields
        /// only itself.
        /// </summary>
        internal IEnumerable<Control> A(Control control) => control is WrapPanel wrap ? wrap.Children.OfType<Control>() : new[] { control };
        internal bool B(string value) => !string.IsNullOrWhiteSpace(value);
        internal bool b(string value) => !string.IsNullOrWhiteSpace(value);
        /// <summary>
        /// Trim needs a non-null string, so filter first with B or b, which reject null and
        /// whitespace.
        /// </summary>
        internal string C(string value) => value.Trim();
        internal string A(KeyValuePair<string, ComboBox> pair) => pair.Key;
        /// <summary>
        /// A selection of -1 reads as the first entry of LimitLineTypeOptions, so a combo box with nothing picked
        /// never fails the lookup.
        /// </summary>
        internal string a(KeyValuePair<string, ComboBox> pair) => LimitLineTypeOptions[Math.Max(0, pair.Value.SelectedIndex)].Item1;
        internal string c((string Key, string Label) item) => item.Key;
    }

    /// <summary>
    /// Keeps the swatch buttons in hfd in step with the window's _theme selection.
    /// </summary>
    private sealed class eqo
    {
        public OptionsWindow hfD;

        public Avalonia.Controls.WrapPanel hfd;

        internal void A()
        {
            // Every child of hfd must be a Button or the cast throws. Each child's position i is
            // compared with the theme index.
            for (int i = 0; i < hfd.Children.Count; i++)
            {
                Button button = (Button)hfd.Children[i];
                // A theme selection of -1 highlights the first swatch, the same way an empty
                // selection is read in eqn.a.
                bool flag = i == Math.Max(0, hfD._theme.SelectedIndex);
                button.Classes.Set("ownerSelected", flag);
                if (flag)
                {
                    // Binding to the resource observable lets the selected border follow later
                    // changes to JalteTia.AccentBrush. Unselected buttons get a fixed transparent
                    // border instead.
                    button.Bind(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, button.GetResourceObservable("JalteTia.AccentBrush"));
                }
                else
                {
                    button.BorderBrush = AVBrushes.Transparent;
                }
            }
        }

        internal void A(object sender, SelectionChangedEventArgs e)
        {
            A();
        }
    }

    /// <summary>
    /// There is one instance per swatch. hfE is that swatch's index, and a click selects it in
    /// _theme through the window held by hfe.
    /// </summary>
    private sealed class eqp
    {
        public int hfE;

        public eqo hfe;

        internal void A(object sender, RoutedEventArgs e)
        {
            hfe.hfD._theme.SelectedIndex = hfE;
        }
    }

    private sealed partial class eqq
    {
        /// <summary>
        /// Holds the window, a status text block and two buttons that its handlers disable while a
        /// host call runs.
        /// </summary>
        public OptionsWindow hfF;

        public TextBlock hfG;

        public Button hff;

        public Button hfg;

        internal async void A(object sender, RoutedEventArgs e)
        {
            var graphicsConfig = hfF._host.GraphicsConfig;
            if (graphicsConfig != null)
            {
                await graphicsConfig();
            }
        }

        internal async void a(object sender, RoutedEventArgs e)
        {
            // Only an accepted dialog replaces the hidden message list. The browse-help button is
            // enabled only while that list has entries.
            HiddenMessagesWindow window = new HiddenMessagesWindow(hfF._hiddenMessages);
            await window.ShowDialog(hfF);
            if (window.Accepted)
            {
                hfF._hiddenMessages = window.Result;
                hfF._browseHelp.IsEnabled = hfF._hiddenMessages.Count > 0;
            }
        }

        internal void B(object sender, RoutedEventArgs e)
        {
            hfF._host.RestoreInterfaceLayout?.Invoke();
        }

        internal async void b(object sender, RoutedEventArgs e)
        {
            var sessionClear = hfF._host.SigefSessionClear;
            if (sessionClear != null)
            {
                // hff stays disabled until the session-clear call returns, and the text it returns
                // is shown in hfG.
                hff.IsEnabled = false;
                hfG.Text = await sessionClear();
                hff.IsEnabled = true;
            }
        }

        internal async void C(object sender, RoutedEventArgs e)
        {
            var checkUpdates = hfF._host.CheckUpdates;
            if (checkUpdates != null)
            {
                hfg.IsEnabled = false;
                // The localized checking text shows while the update check runs, then the returned
                // text replaces it.
                hfF._helpPreview.Text = LocalizationService.GetString("options.checking");
                hfF._helpPreview.Text = await checkUpdates();
                hfg.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Pairs one database action name, hfH, with a button, so a click runs that action on the
    /// window.
    /// </summary>
    private sealed class eqv
    {
        public string hfH;

        public OptionsWindow hfh;

        internal async void A(object sender, RoutedEventArgs e)
        {
            await hfh.RunDatabaseActionAsync(hfH);
        }
    }

    private sealed class eqx
    {
        public OptionsWindow hfI;

        public string hfi;

        public WindowColorBox hfJ;

        internal void A(object sender, EventArgs e)
        {
            // Each time the event fires, the box's current color is stored in the licenses group
            // under key hfi.
            hfI._canvasColors.Set("licenses", hfi, hfJ.Color);
        }
    }

    private sealed partial class eqy
    {
        /// <summary>
        /// Unlike the host callbacks, hfj is called without a null check, so it must be set before
        /// any click.
        /// </summary>
        public Func<Task> hfj;

        internal async void A(object sender, RoutedEventArgs e)
        {
            await hfj();
        }
    }
}
