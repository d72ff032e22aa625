namespace SubTotal;

/// <summary>
/// Class to hold string arrays with little chance of changing and reducing the reliance on string resources.
/// </summary>
internal static class StaticStrings
{
	/// <summary>
	/// The supported output document files size formats.
	/// </summary>
	public static string[] PaperSizes =
	[
		"A3" ,
		"A4" ,
		"A5" ,
		"B3" ,
		"B4" ,
		"B5" ,
		"C3" ,
		"C4" ,
		"C5" ,
		"C65" ,
		"DL" ,
		"Folio" ,
		"ID1" ,
		"ID2" ,
		"ID3" ,
		"JisB4" ,
		"JisB5" ,
		"Ledger" ,
		"Legal" ,
		"Letter" ,
		"Quarto" ,
		"Statement" ,
		"Tabloid"
	];

	/// <summary>
	/// The supported approaches to QR code encoded data.
	/// </summary>
	public static string[] QrCodeOptions =
	[
		"Off",
		"PayPal EMV Code",
		"SEPA QR Code"
	];
}
