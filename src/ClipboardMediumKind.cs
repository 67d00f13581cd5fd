namespace PeldaTec;

/// <summary>
/// How a stored clipboard format is handed to the clipboard: HGLOBAL memory or an enhanced
/// metafile handle.
/// </summary>
public enum ClipboardMediumKind
{
    HGlobal,
    EnhMetaFile
}
