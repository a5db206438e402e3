/*
 * On load, awaits the optional brand callback before showing the selected stamp, if a selection id
 * is set.
 */
using Avalonia.Interactivity;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs
{
    public sealed partial class GeoStampWindow : UmbrellaWindow
    {
        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Read once so the null check and the call use the same value.
            var brand = CompanyBrand;
            if (brand != null)
            {
                // Without a brand, branding is skipped.
                await brand(this);
            }
            if (SelectedId != null)
            {
                ShowStamp(Selected);
            }
        }
    }
}
