namespace Quotation_Generator.Services.Templates
{
    /// <summary>
    /// Border categories for item tables.
    /// </summary>
    public enum TableLines
    {
        /// <summary>
        /// Grid draws all borders, Horizontal only row separators, None none.
        /// </summary>
        Grid,
        Horizontal,
        None
    }
}
