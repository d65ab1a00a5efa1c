/// <summary>
/// Names the glyph kinds, with None first so a default-initialized value is None.
/// </summary>
internal enum DesktopGlyph
{
    None,
    Folder,
    Download,
    Settings,
    Gauge,
    Key
}
