namespace FontAwesome
{
    /// <summary>
    /// Font Awesome 5 glyph constants (code points of the FASolid/FARegular/FABrands fonts). The views
    /// write their glyphs as literal code points, so no constant is needed yet.
    /// </summary>
    public static class FontAwesomeIcons
    {
    }
}
