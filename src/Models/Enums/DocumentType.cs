namespace TabletDirector.Models.Enums
{
    /// <summary>
    /// The kind of document a print job carries, which decides how it is printed.
    /// </summary>
    public enum DocumentType
    {
        Word,
        Pdf,
        Html,
        Image,
        ImageHorizontal,
        JPG,
        JPGHorizontal,
        Tiff,
        TiffHorizontal,
        PDFLabel
    }
}
