using SQLite;

namespace SubTotal;

/// <summary>
/// A company profile of the user, printed on its invoices.
/// </summary>
[Table("Companies"), Preserve(AllMembers = true)]
internal sealed class Company
{
    [PrimaryKey, NotNull, AutoIncrement]
    public int ID { get; set; }
    [NotNull]
    public string Name { get; set; } = string.Empty;
    [NotNull]
    public string Address { get; set; } = string.Empty;
    [NotNull]
    public string ContactInfo { get; set; } = string.Empty;
    [NotNull]
    public string PaymentInfo { get; set; } = string.Empty;
    [NotNull]
    public string Color { get; set; } = "#FF5875F7";
    public byte[] Logo { get; set; }
    /// <summary>
    /// A TrueType font of the user's that the PDFs use instead of the template's font.
    /// </summary>
    public byte[] Font { get; set; }

    public bool HasFont => Font != null;

    /// <summary>
    /// The full name in the font's naming table, e.g. "Roboto Slab Regular".
    /// </summary>
    public string FontName
    {
        get
        {
            if (Font == null) return null;
            var data = Font;
            int U16(int at) => (data[at] << 8) | data[at + 1];
            int tables = U16(4);
            for (var i = 0; i < tables; i++)
            {
                var record = 12 + 16 * i;
                if (System.Text.Encoding.ASCII.GetString(data, record, 4) != "name") continue;
                var table = (data[record + 8] << 24) | (data[record + 9] << 16) | (data[record + 10] << 8) | data[record + 11];
                int count = U16(table + 2), strings = table + U16(table + 4);
                string found = null;
                for (var j = 0; j < count; j++)
                {
                    var name = table + 6 + 12 * j;
                    if (U16(name + 6) != 4) continue;
                    int platform = U16(name), length = U16(name + 8), offset = strings + U16(name + 10);
                    found = platform == 1
                        ? System.Text.Encoding.Latin1.GetString(data, offset, length)
                        : System.Text.Encoding.BigEndianUnicode.GetString(data, offset, length);
                    if (platform == 3) break;
                }
                return found;
            }
            return null;
        }
    }
}
