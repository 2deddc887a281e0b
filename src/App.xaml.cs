/*
 * Sets PDFsharp's process-wide font resolver at WPF startup, before base startup logic runs.
 */
using System.Windows;
using PdfSharp.Fonts;

namespace DrabeRio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        GlobalFontSettings.FontResolver = new WindowsArialFontResolver();
        base.OnStartup(e);
    }
}
