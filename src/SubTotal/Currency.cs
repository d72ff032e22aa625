/*
 * Keeps a fixed table of currencies, each pairing a three-letter code with a display symbol, and
 * exposes it two ways: a dictionary for lookup by code and a list sorted by code. Both static
 * collections are filled once, when the type is first used, and they hold the same Currency
 * instances, so a change to one entry's properties shows through either collection. The sorted
 * list is computed from the dictionary during that same initialization, which is why the
 * dictionary's declaration must stay above it. Text conversion of an entry yields its code rather
 * than its symbol.
 */
using System.Collections.Generic;
using System.Linq;

namespace SubTotal
{
    /// <summary>
    /// A plain mutable holder with no validation. Nothing stops Name from disagreeing with the
    /// dictionary key it is stored under, or either property from being null or empty, so code that
    /// builds new instances must keep those in step itself.
    /// </summary>
    internal sealed class Currency
    {
        /// <summary>
        /// Returns the code, so for the euro entry the text is "EUR", not "€"; where the symbol is
        /// wanted, read Symbol directly. If Name was never set, this returns null.
        /// </summary>
        public override string ToString() => this.Name;

        /// <summary>
        /// Holds the code that also serves as the entry's key in Currencies. In every entry of the
        /// table the two are the same uppercase string, such as Name "JPY" under key "JPY".
        /// </summary>
        public string Name { get; set; }
        public string Symbol { get; set; }

        /// <summary>
        /// Keyed with the default string comparer, so lookup is ordinal and case-sensitive:
        /// Currencies["EUR"] finds the euro but "eur" does not. The indexer throws
        /// KeyNotFoundException for an unknown code, so TryGetValue suits codes that may be absent.
        /// The field is public and not readonly, so code elsewhere can add, remove or replace
        /// entries, or swap the whole dictionary; none of that reaches All once All has been built.
        /// </summary>
        public static Dictionary<string, Currency> Currencies = new()
        {
            ["AED"] = new() { Name = "AED", Symbol = "د.إ.\u200f" },
            ["AFN"] = new() { Name = "AFN", Symbol = "؋" },
            ["ALL"] = new() { Name = "ALL", Symbol = "Lekë" },
            ["AMD"] = new() { Name = "AMD", Symbol = "֏" },
            ["ANG"] = new() { Name = "ANG", Symbol = "NAf." },
            ["AOA"] = new() { Name = "AOA", Symbol = "Kz" },
            ["ARS"] = new() { Name = "ARS", Symbol = "$" },
            ["AUD"] = new() { Name = "AUD", Symbol = "$" },
            ["AWG"] = new() { Name = "AWG", Symbol = "Afl." },
            ["AZN"] = new() { Name = "AZN", Symbol = "₼" },
            ["BAM"] = new() { Name = "BAM", Symbol = "КМ" },
            ["BBD"] = new() { Name = "BBD", Symbol = "$" },
            ["BDT"] = new() { Name = "BDT", Symbol = "৳" },
            ["BGN"] = new() { Name = "BGN", Symbol = "лв." },
            ["BHD"] = new() { Name = "BHD", Symbol = "د.ب.\u200f" },
            ["BIF"] = new() { Name = "BIF", Symbol = "FBu" },
            ["BMD"] = new() { Name = "BMD", Symbol = "$" },
            ["BND"] = new() { Name = "BND", Symbol = "$" },
            ["BOB"] = new() { Name = "BOB", Symbol = "Bs" },
            ["BRL"] = new() { Name = "BRL", Symbol = "R$" },
            ["BSD"] = new() { Name = "BSD", Symbol = "$" },
            ["BTN"] = new() { Name = "BTN", Symbol = "Nu." },
            ["BWP"] = new() { Name = "BWP", Symbol = "P" },
            ["BYN"] = new() { Name = "BYN", Symbol = "Br" },
            ["BZD"] = new() { Name = "BZD", Symbol = "$" },
            ["CAD"] = new() { Name = "CAD", Symbol = "$" },
            ["CDF"] = new() { Name = "CDF", Symbol = "FC" },
            ["CHF"] = new() { Name = "CHF", Symbol = "CHF" },
            ["CLP"] = new() { Name = "CLP", Symbol = "$" },
            ["CNY"] = new() { Name = "CNY", Symbol = "¥" },
            ["COP"] = new() { Name = "COP", Symbol = "$" },
            ["CRC"] = new() { Name = "CRC", Symbol = "₡" },
            ["CUP"] = new() { Name = "CUP", Symbol = "$" },
            ["CVE"] = new() { Name = "CVE", Symbol = "$" },
            ["CZK"] = new() { Name = "CZK", Symbol = "Kč" },
            ["DJF"] = new() { Name = "DJF", Symbol = "Fdj" },
            ["DKK"] = new() { Name = "DKK", Symbol = "kr." },
            ["DOP"] = new() { Name = "DOP", Symbol = "RD$" },
            ["DZD"] = new() { Name = "DZD", Symbol = "د.ج.\u200f" },
            ["EGP"] = new() { Name = "EGP", Symbol = "ج.م.\u200f" },
            ["ERN"] = new() { Name = "ERN", Symbol = "Nfk" },
            ["ETB"] = new() { Name = "ETB", Symbol = "ብር" },
            ["EUR"] = new() { Name = "EUR", Symbol = "€" },
            ["FJD"] = new() { Name = "FJD", Symbol = "$" },
            ["FKP"] = new() { Name = "FKP", Symbol = "£" },
            ["GBP"] = new() { Name = "GBP", Symbol = "£" },
            ["GEL"] = new() { Name = "GEL", Symbol = "₾" },
            ["GHS"] = new() { Name = "GHS", Symbol = "GH₵" },
            ["GIP"] = new() { Name = "GIP", Symbol = "£" },
            ["GMD"] = new() { Name = "GMD", Symbol = "D" },
            ["GNF"] = new() { Name = "GNF", Symbol = "FG" },
            ["GTQ"] = new() { Name = "GTQ", Symbol = "Q" },
            ["GYD"] = new() { Name = "GYD", Symbol = "$" },
            ["HKD"] = new() { Name = "HKD", Symbol = "HK$" },
            ["HNL"] = new() { Name = "HNL", Symbol = "L" },
            ["HRK"] = new() { Name = "HRK", Symbol = "HRK" },
            ["HTG"] = new() { Name = "HTG", Symbol = "G" },
            ["HUF"] = new() { Name = "HUF", Symbol = "Ft" },
            ["IDR"] = new() { Name = "IDR", Symbol = "Rp" },
            ["ILS"] = new() { Name = "ILS", Symbol = "₪" },
            ["INR"] = new() { Name = "INR", Symbol = "₹" },
            ["IQD"] = new() { Name = "IQD", Symbol = "د.ع.\u200f" },
            ["IRR"] = new() { Name = "IRR", Symbol = "IRR" },
            ["ISK"] = new() { Name = "ISK", Symbol = "ISK" },
            ["JMD"] = new() { Name = "JMD", Symbol = "$" },
            ["JOD"] = new() { Name = "JOD", Symbol = "د.أ.\u200f" },
            ["JPY"] = new() { Name = "JPY", Symbol = "￥" },
            ["KES"] = new() { Name = "KES", Symbol = "Ksh" },
            ["KGS"] = new() { Name = "KGS", Symbol = "сом" },
            ["KHR"] = new() { Name = "KHR", Symbol = "៛" },
            ["KMF"] = new() { Name = "KMF", Symbol = "CF" },
            ["KPW"] = new() { Name = "KPW", Symbol = "KPW" },
            ["KRW"] = new() { Name = "KRW", Symbol = "₩" },
            ["KWD"] = new() { Name = "KWD", Symbol = "د.ك.\u200f" },
            ["KYD"] = new() { Name = "KYD", Symbol = "$" },
            ["KZT"] = new() { Name = "KZT", Symbol = "₸" },
            ["LAK"] = new() { Name = "LAK", Symbol = "₭" },
            ["LBP"] = new() { Name = "LBP", Symbol = "ل.ل.\u200f" },
            ["LKR"] = new() { Name = "LKR", Symbol = "රු." },
            ["LRD"] = new() { Name = "LRD", Symbol = "$" },
            ["LYD"] = new() { Name = "LYD", Symbol = "د.ل.\u200f" },
            ["MAD"] = new() { Name = "MAD", Symbol = "د.م.\u200f" },
            ["MDL"] = new() { Name = "MDL", Symbol = "L" },
            ["MGA"] = new() { Name = "MGA", Symbol = "Ar" },
            ["MKD"] = new() { Name = "MKD", Symbol = "ден." },
            ["MMK"] = new() { Name = "MMK", Symbol = "K" },
            ["MNT"] = new() { Name = "MNT", Symbol = "₮" },
            ["MOP"] = new() { Name = "MOP", Symbol = "MOP$" },
            ["MRU"] = new() { Name = "MRU", Symbol = "أ.م." },
            ["MUR"] = new() { Name = "MUR", Symbol = "Rs" },
            ["MWK"] = new() { Name = "MWK", Symbol = "MK" },
            ["MXN"] = new() { Name = "MXN", Symbol = "$" },
            ["MYR"] = new() { Name = "MYR", Symbol = "RM" },
            ["MZN"] = new() { Name = "MZN", Symbol = "MTn" },
            ["NAD"] = new() { Name = "NAD", Symbol = "$" },
            ["NGN"] = new() { Name = "NGN", Symbol = "₦" },
            ["NIO"] = new() { Name = "NIO", Symbol = "C$" },
            ["NOK"] = new() { Name = "NOK", Symbol = "kr" },
            ["NPR"] = new() { Name = "NPR", Symbol = "नेरू" },
            ["NZD"] = new() { Name = "NZD", Symbol = "$" },
            ["OMR"] = new() { Name = "OMR", Symbol = "ر.ع.\u200f" },
            ["PAB"] = new() { Name = "PAB", Symbol = "B/." },
            ["PEN"] = new() { Name = "PEN", Symbol = "S/" },
            ["PGK"] = new() { Name = "PGK", Symbol = "K" },
            ["PHP"] = new() { Name = "PHP", Symbol = "₱" },
            ["PKR"] = new() { Name = "PKR", Symbol = "Rs" },
            ["PLN"] = new() { Name = "PLN", Symbol = "zł" },
            ["PYG"] = new() { Name = "PYG", Symbol = "Gs." },
            ["QAR"] = new() { Name = "QAR", Symbol = "ر.ق.\u200f" },
            ["RON"] = new() { Name = "RON", Symbol = "RON" },
            ["RSD"] = new() { Name = "RSD", Symbol = "RSD" },
            ["RUB"] = new() { Name = "RUB", Symbol = "₽" },
            ["RWF"] = new() { Name = "RWF", Symbol = "RF" },
            ["SAR"] = new() { Name = "SAR", Symbol = "ر.س.\u200f" },
            ["SBD"] = new() { Name = "SBD", Symbol = "$" },
            ["SCR"] = new() { Name = "SCR", Symbol = "SR" },
            ["SDG"] = new() { Name = "SDG", Symbol = "ج.س." },
            ["SEK"] = new() { Name = "SEK", Symbol = "kr" },
            ["SGD"] = new() { Name = "SGD", Symbol = "$" },
            ["SHP"] = new() { Name = "SHP", Symbol = "£" },
            ["SLL"] = new() { Name = "SLL", Symbol = "Le" },
            ["SOS"] = new() { Name = "SOS", Symbol = "S" },
            ["SRD"] = new() { Name = "SRD", Symbol = "$" },
            ["SSP"] = new() { Name = "SSP", Symbol = "£" },
            ["STN"] = new() { Name = "STN", Symbol = "Db" },
            ["SYP"] = new() { Name = "SYP", Symbol = "ل.س.\u200f" },
            ["SZL"] = new() { Name = "SZL", Symbol = "E" },
            ["THB"] = new() { Name = "THB", Symbol = "฿" },
            ["TJS"] = new() { Name = "TJS", Symbol = "сом." },
            ["TMT"] = new() { Name = "TMT", Symbol = "TMT" },
            ["TND"] = new() { Name = "TND", Symbol = "د.ت.\u200f" },
            ["TOP"] = new() { Name = "TOP", Symbol = "T$" },
            ["TRY"] = new() { Name = "TRY", Symbol = "₺" },
            ["TTD"] = new() { Name = "TTD", Symbol = "$" },
            ["TWD"] = new() { Name = "TWD", Symbol = "$" },
            ["TZS"] = new() { Name = "TZS", Symbol = "TSh" },
            ["UAH"] = new() { Name = "UAH", Symbol = "грн." },
            ["UGX"] = new() { Name = "UGX", Symbol = "USh" },
            ["USD"] = new() { Name = "USD", Symbol = "$" },
            ["UYU"] = new() { Name = "UYU", Symbol = "$" },
            ["UZS"] = new() { Name = "UZS", Symbol = "сўм" },
            ["VES"] = new() { Name = "VES", Symbol = "Bs.S" },
            ["VND"] = new() { Name = "VND", Symbol = "₫" },
            ["VUV"] = new() { Name = "VUV", Symbol = "VT" },
            ["WST"] = new() { Name = "WST", Symbol = "WS$" },
            ["XAF"] = new() { Name = "XAF", Symbol = "FCFA" },
            ["XCD"] = new() { Name = "XCD", Symbol = "$" },
            ["XOF"] = new() { Name = "XOF", Symbol = "CFA" },
            ["XPF"] = new() { Name = "XPF", Symbol = "FCFP" },
            ["YER"] = new() { Name = "YER", Symbol = "ر.ي.\u200f" },
            ["ZAR"] = new() { Name = "ZAR", Symbol = "R" },
            ["ZMW"] = new() { Name = "ZMW", Symbol = "K" }
        };

        /// <summary>
        /// Built once, right after Currencies, during static initialization. Static field
        /// initializers run in source order, so moving this line above the dictionary would read
        /// Values from a null field and throw NullReferenceException. The spread copies the sorted
        /// values into a new list, so it is a snapshot: it holds the same Currency objects but not
        /// later additions or removals in Currencies. Ordering uses the default string comparer,
        /// which for these uppercase codes gives alphabetical order, e.g. AED, AFN, ALL through
        /// ZAR, ZMW.
        /// </summary>
        public static List<Currency> All = [.. Currencies.Values.OrderBy(x => x.Name)];
    }
}
