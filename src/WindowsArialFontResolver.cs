using System.IO;
using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace DrabeRio;

/// <summary>
/// Loads the Windows Arial font files directly.
/// Only Arial, Arial Bold, Arial Italic and Arial Bold Italic are resolved.
/// </summary>
internal sealed class WindowsArialFontResolver : IFontResolver
{
    public byte[]? GetFont(string faceName)
    {
        // Any other face name, including "Arial#r", falls back to the regular file.
        var fileName = faceName switch
        {
            "Arial#b" => "arialbd.ttf",
            "Arial#i" => "ariali.ttf",
            "Arial#bi" => "arialbi.ttf",
            _ => "arial.ttf"
        };
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName);
        // Returns null when the font file is not present in the Windows fonts folder.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // familyName is ignored, so every requested family resolves to Arial in the matching
        // style.
        var suffix = isBold && isItalic ? "#bi" : isBold ? "#b" : isItalic ? "#i" : "#r";
        return new FontResolverInfo("Arial" + suffix);
    }
}
