/*
 * Shared helpers for the app's screens: they build menus and prompts, format prices and dates,
 * number invoices and reorder lists. Most of them read and write the persisted Settings values and
 * the invoice and invoice-type lists in DatabaseHelper. Startup code is expected to call
 * CheckWhatsNew and CheckNags, which decide from stored counters and flags which dialog, if any,
 * to show. Drag-and-drop handlers call the Move methods, which keep each item's OrderIndex equal
 * to its position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.Dialog;
using Java.Lang;
using MeltaRo;
using Xamarin.Google.Android.Play.Core.Review;
using Application = Android.App.Application;
using AView = Android.Views.View;
using Color = Android.Graphics.Color;

namespace SubTotal;

static class Helper
{
	/// <summary>
	/// Raising this value above the stored Settings.LastStartupPromptId makes the what's-new dialog
	/// appear once more on the next check.
	/// </summary>
	public const int StartupPromptId = 8;
	public const double LogoMaxLongestEdge = 700;
	static Invoice _demoInvoice;
	
	/// <summary>
	/// Built once when the class is first used. Each code is turned into its CultureInfo display
	/// name, and the list is sorted by that name, so the order follows the language the names are
	/// rendered in.
	/// </summary>
	public static List<(string Code, string Label)> SupportedLanguages = new[]
		{
			"af-ZA", "sq-AL", "am-ET", "ar-DZ", "ar-BH", "ar-EG", "ar-IQ", "ar-JO", "ar-KW", "ar-LB", "ar-LY", "ar-MA",
			"ar-OM", "ar-QA", "ar-SA", "ar-SY", "ar-TN", "ar-AE", "ar-YE", "hy-AM", "as-IN", "az-Cyrl-AZ", "az-Latn-AZ",
			"bn-BD", "bn-IN", "eu-ES", "be-BY", "bs-Cyrl-BA", "bs-Latn-BA", "br-FR", "bg-BG", "my-MM", "ca-ES",
			"ca-ES-valencia", "zh-CN", "zh-SG", "zh-TW", "zh-HK", "zh-MO", "hr-BA", "hr-HR", "cs-CZ", "da-DK", "nl-BE",
			"nl-NL", "en-AU", "en-BZ", "en-CA", "en-HK", "en-IN", "en-IE", "en-JM", "en-MY", "en-NZ", "en-PH", "en-SG",
			"en-ZA", "en-TT", "en-GB", "en-US", "en-ZW", "et-EE", "fo-FO", "fil-PH", "fi-FI", "fr-BE", "fr-CM", "fr-CA",
			"fr-CD", "fr-CI", "fr-FR", "fr-HT", "fr-LU", "fr-ML", "fr-MC", "fr-MA", "fr-RE", "fr-SN", "fr-CH", "gl-ES",
			"ka-GE", "de-AT", "de-DE", "de-LI", "de-LU", "de-CH", "el-GR", "gu-IN", "ha-Latn-NG", "haw-US", "he-IL",
			"hi-IN", "hu-HU", "is-IS", "ig-NG", "smn-FI", "id-ID", "ga-IE", "it-IT", "it-CH", "ja-JP", "kl-GL", "kn-IN",
			"kk-KZ", "km-KH", "rw-RW", "kok-IN", "ko-KR", "ky-KG", "lo-LA", "lv-LV", "lt-LT", "dsb-DE", "lb-LU", "mk-MK",
			"ms-BN", "ms-MY", "ml-IN", "mt-MT", "mr-IN", "mn-MN", "ne-IN", "ne-NP", "se-FI", "se-NO", "se-SE", "nso-ZA",
			"nb-NO", "nn-NO", "or-IN", "om-ET", "ps-AF", "fa-IR", "pl-PL", "pt-BR", "pt-PT", "pa-Arab-PK", "ro-MD",
			"ro-RO", "rm-CH", "ru-MD", "ru-RU", "sah-RU", "gd-GB", "sr-Cyrl-BA", "sr-Cyrl-ME", "sr-Cyrl-RS", "sr-Latn-BA",
			"sr-Latn-ME", "sr-Latn-RS", "ii-CN", "si-LK", "sk-SK", "sl-SI", "so-SO", "st-ZA", "es-AR", "es-BO", "es-CL",
			"es-CO", "es-CR", "es-CU", "es-DO", "es-EC", "es-SV", "es-GT", "es-HN", "es-MX", "es-NI", "es-PA", "es-PY",
			"es-PE", "es-PR", "es-ES", "es-US", "es-UY", "es-VE", "sw-KE", "sv-FI", "sv-SE", "gsw-FR", "tg-Cyrl-TJ",
			"ta-IN", "ta-LK", "tt-RU", "te-IN", "th-TH", "bo-CN", "ti-ER", "ti-ET", "ts-ZA", "tn-BW", "tn-ZA", "tr-TR",
			"tk-TM", "uk-UA", "hsb-DE", "ur-IN", "ur-PK", "ug-CN", "uz-Cyrl-UZ", "uz-Latn-UZ", "vi-VN", "cy-GB", "fy-NL",
			"xh-ZA", "yo-NG", "zu-ZA"
		}.Select(x => Tuple.Create(x, new CultureInfo(x).DisplayName)).OrderBy(x => x.Item2).Select(x => (x.Item1, x.Item2)).ToList();
	
	public static void CheckWhatsNew(Activity activity)
	{
		// The stored id is updated before the dialog is shown, so the dialog appears only once per
		// id even if the app closes while it is open.
		if (StartupPromptId > Settings.LastStartupPromptId)
		{
			Settings.LastStartupPromptId = StartupPromptId;
			new MaterialAlertDialogBuilder(activity).SetTitle($"What's new in version {AppInfo.VersionString}?")
				.SetMessage("With this update, app translations have been completed and translations into Italian and Spanish have been added.\r\nTranslations for SubTotal are created by the community. If you would like to correct or complete an existing translation or add a translation for your language, you are welcome to help - the link to the translation platform can be found on the \"About\" page (in the settings).\r\nThank you very much for your help!")
				.SetCancelable(false)
				.SetPositiveButton(Resource.String.roger_that)
				.Show();
		}
		else // only show one prompt
		{
			// The backup reminder is checked only on startups that did not show the what's-new
			// dialog, so a user never gets both at once.
			ShowBackupPromptIfNeeded();
		}
	}

	public static void CheckBlockedBackgroundTask(Activity activity)
	{
		// The job runs every 15 minutes while sync is on; a last run more than a day ago means the
		// system keeps it from running.
		var lastRun = Settings.LastBackgroundTaskExecution;
		// A default timestamp means the job has never run, so no warning is shown before the first
		// run.
		if (Settings.SyncMode == SyncMode.Disabled || lastRun == default || DateTimeOffset.UtcNow - lastRun <= TimeSpan.FromDays(1))
			return;
		new MaterialAlertDialogBuilder(activity).SetTitle(Resource.String.backgroundSyncBlockedTitle)
			.SetMessage(Resource.String.backgroundSyncBlockedBody)
			.SetPositiveButton(Resource.String.backgroundSyncBlockedSettings, (s, e) => Tools.LaunchBatteryOptimizationIntent(activity))
			.SetNegativeButton(Resource.String.cancel, (IDialogInterfaceOnClickListener)null)
			.Show();
	}

	public static int ImageForInvoiceState(InvoiceState? state)
	{
		// A null state and any state without its own case both get the generic invoice icon.
		if (state == null) return Resource.Drawable.ic_invoice_default;
		switch (state)
		{
			case InvoiceState.Draft:
				return Resource.Drawable.ic_draft_invoice;
			case InvoiceState.Sent:
				return Resource.Drawable.ic_sent_invoice;
			case InvoiceState.Paid:
				return Resource.Drawable.ic_paid_invoice;
			case InvoiceState.Due:
				return Resource.Drawable.ic_due_invoice;
			case InvoiceState.Uncollectible:
				return Resource.Drawable.ic_uncollectible_invoice;
			default:
				return Resource.Drawable.ic_invoice_default;
		}
	}
	
	public static void AddMarkAsFlyout(IMenu subMenu, Invoice invoice)
	{
		foreach (var state in invoice.GetAvailableMarkAsStates())
		{
			// Using the enum value as the item id lets the click handler cast the id back to
			// InvoiceState. Group 1 separates these items from the invoice-type items (group 2)
			// and the PDF items (group 0). The title is read from the string resource named
			// "InvoiceState_" plus the state's name.
			subMenu.Add( /* groupId */ 1, /* itemId */ (int) state, /* order */ 0,
					Tools.GetString($"InvoiceState_{state}")).SetIcon(ImageForInvoiceState(state));
		}
	}

	public static void AddInvoiceTypeFlyout(IMenu subMenu, Invoice? invoice = null)
	{
		foreach (var invoiceType in DatabaseHelper.AllInvoiceTypes)
		{
			var menuItem = subMenu.Add( /* groupId */ 2, /* itemId */ invoiceType.InvoiceTypeId, /* order */ 0,
				invoiceType.Name)!;
			menuItem.SetCircleIcon(invoiceType.ColorStruct);
			// Only the invoice's current type is checked. With no invoice, every item is left
			// unchecked.
			menuItem.SetChecked(invoice?.InvoiceType == invoiceType);
		}
	}

	static void SetCircleIcon(this IMenuItem menuItem, Color color)
	{
		// The tint is applied through AppCompat's MenuItemImpl. The item must be that type, or the
		// non-null assertion on the cast result throws.
		var menuItemImpl = menuItem.SetIcon(Resource.Drawable.ic_circle)! as AndroidX.AppCompat.View.Menu.MenuItemImpl;
		menuItemImpl!.SetIconTintList(ColorStateList.ValueOf(color));
	}
	
	public static void AddPdfFlyout(IMenu subMenu)
	{
		subMenu.Add( /* groupId */ 0, /* itemId */ 1, /* order */ 0, Tools.GetString(Resource.String.opendrive_title))!
			.SetIcon(Resource.Drawable.ic_files);

		subMenu.Add( /* groupId */ 0, /* itemId */ 2, /* order */ 0, Tools.GetString(Resource.String.open_in_apptitle))!
			.SetIcon(Resource.Drawable.ic_chevron_right);

		subMenu.Add( /* groupId */ 0, /* itemId */ 3, /* order */ 0, Tools.GetString(Resource.String.share))!
			.SetIcon(Resource.Drawable.ic_share);
	}
	
	/// <summary>
	/// The first invoice type sets the default currency, so this needs at least one invoice type to
	/// exist. CurrencySymbol then looks the code up in Currency.Currencies.
	/// </summary>
	public static string CurrencyCode => DatabaseHelper.AllInvoiceTypes[0].CurrencyCode;

	public static string CurrencySymbol => Currency.Currencies[CurrencyCode].Symbol;

	public static Invoice DemoInvoice
	{
		get
		{
			// The demo invoice is built on first access and then cached, so its dates are fixed at
			// that moment and any changes to it persist for the rest of the process.
			if (_demoInvoice != null) return _demoInvoice;
			// The currency comes from the first invoice type at the time of the first access. Each
			// line item is given a back reference to the invoice.
			_demoInvoice = new Invoice
			{
				Currency = DatabaseHelper.AllInvoiceTypes.First().CurrencyCode,
				InvoiceDate = DateTime.Today,
				DueDate = DateTime.Today.AddDays(30),
				InvoiceNo = "1",
				BuyerName = "Michael Spencer",
				BuyerAddress = "7238 N. Central Street\nChampaign, IL 61821",
				PaymentTerms = "Please transfer the money within 30 days using the payment information below.",
				Salutation = "Dear Mr. Spencer,\n\nIt was a pleasure working with you. Thank you for your business.\nBelow, you find a breakdown of the items & services provided."
			};
			_demoInvoice.Items.Add(new InvoiceItem()
			{
				Invoice = _demoInvoice,
				Name = "Wall painting (hourly)\nLiving room, kitchen & hallway",
				OrderIndex = 0,
				Quantity = 10,
				Unit = "Hours",
				UnitPrice = 60,
				TaxPercent = 8.5m
			});
			_demoInvoice.Items.Add(new InvoiceItem()
			{
				Invoice = _demoInvoice,
				Name = "Paint color 5l",
				OrderIndex = 1,
				Unit = "Buckets",
				Quantity = 2,
				UnitPrice = 9.99m,
				TaxPercent = 19
			});
			_demoInvoice.Items.Add(new InvoiceItem()
			{
				Invoice = _demoInvoice,
				Name = "Painter's Tape & other materials",
				OrderIndex = 2,
				Quantity = 1,
				UnitPrice = 36.23m,
				TaxPercent = 19
			});
			return _demoInvoice;
		}
	}

	public static DateTime StartOfWeek(this DateTime dt)
	{
		// DayOfWeek runs from Sunday = 0 to Saturday = 6, and adding 7 before the modulo keeps the
		// difference non-negative. With Monday as the first day, a Wednesday gives (7 + 3 - 1) % 7
		// = 2, so the result steps back two days to Monday. With Saturday as the first day, a
		// Monday gives (7 + 1 - 6) % 7 = 2, which is the Saturday before.
		var diff = (7 + (dt.DayOfWeek - Tools.FirstDayOfWeek)) % 7;
		return dt.AddDays(-1 * diff).Date;
	}

	public static decimal Round(this decimal value)
	{
		// Rounds to two places with ties going away from zero: 2.345 becomes 2.35 and -2.345
		// becomes -2.35, whereas banker's rounding would give 2.34.
		return System.Math.Round(value, 2, MidpointRounding.AwayFromZero);
	}
	
	public static string FormatPrice(decimal price, Invoice invoice)
	{
		var culture = invoice.InvoiceType.Culture;

		// A currency format of 0 shows the currency symbol in the culture's own pattern. Any other
		// value shows the ISO code instead, on the side where the culture would place the symbol.
		if (Settings.CurrencyFormat == 0)
		{
			culture.NumberFormat.CurrencySymbol = Currency.Currencies[invoice.Currency].Symbol;
			return price.ToString("C", culture);
		}

		culture.NumberFormat.CurrencySymbol = "";
		// These pattern numbers are the .NET currency patterns that put the symbol before the
		// number. For example, positive pattern 0 is "$n" and 2 is "$ n", and negative pattern 1
		// is "-$n". A negative pattern 3 ("$n-") still counts as left.
		var currencyFormatLeft = price < 0
			                         ? culture.NumberFormat.CurrencyNegativePattern is 0 or 1 or 2 or 3 or 9 or 11 or 12 or 14
			                         : culture.NumberFormat.CurrencyPositivePattern is 0 or 2;
		// With an empty symbol the formatted text can keep a leading or trailing space where the
		// symbol was, so it is trimmed before the code is added.
		var formattedPrice = price.ToString("C", culture).Trim();
		return currencyFormatLeft ? $"{invoice.Currency} {formattedPrice}" : $"{formattedPrice} {invoice.Currency}";
	}

	public static void EnsureLineItemOrder(IList<InvoiceItem> list)
	{
		// Renumbers the items 0, 1, 2, … in their current list order, so any gaps or duplicate
		// OrderIndex values disappear. An empty list is left unchanged.
		var index = -1;
		foreach (var item in list)
		{
			item.OrderIndex = ++index;
		}
	}

	public static bool ShowInvoiceTypeSelectionPopup => DatabaseHelper.AllInvoiceTypes.Count > 1;

	public static string GetUniqueInvoiceNo(Invoice? baseInvoice = null)
	{
		// Candidates are ordered newest invoice date first. When a base invoice is given, it goes
		// in front, so its own number is tried before all others.
		var invoices = DatabaseHelper.AllInvoices.OrderByDescending(x => x.InvoiceDate).ToList();
		if (baseInvoice != null) invoices.Insert(0, baseInvoice);
		foreach (var invoice in invoices)
		{
			// Every run of digits in the number is a candidate counter. For example, "INV-007"
			// yields "007", and the result would be "INV-008", since "D3" keeps the width of three
			// digits.
			var matches = new Regex(@"\d+").Matches(invoice.InvoiceNo);
			for (var i = 0; i < matches.Count; i++)
			{
				var match = matches[i];
				if (ulong.TryParse(match.Value, out var currentNumber))
				{
					// if the number doesn't look like a year or is the last number in the invoice number
					if ((long) currentNumber != DateTime.Today.Year || i >= matches.Count - 1)
					{
						for (var j = 1; ; j++)
						{
							var newNo = new System.Text.StringBuilder(invoice.InvoiceNo)
								.Remove(match.Index, match.Length)
								.Insert(match.Index, (currentNumber + (ulong) j).ToString("D" + match.Value.Length)).ToString();
							// Uniqueness is checked against the stored invoices only, not against
							// the base invoice.
							if (DatabaseHelper.AllInvoices.All(x => x.InvoiceNo != newNo)) return newNo;
							// Without a base invoice, each number is tried only with +1 and the
							// search moves on to the next match or invoice. With a base invoice, j
							// keeps growing until a free number is found.
							if (baseInvoice == null) break;
						}
					}
				}
			}
		}
		// "1" is returned when no stored or base invoice number contains a usable digit run.
		return "1";
	}
	
	public static void ConfirmDelete(string body, Action callback)
	{
		Tools.ConfirmDelete(Tools.GetString("Delete"), body, Tools.GetString("Attention"), callback);
	}
	
	public static void CheckNags()
	{
		var daysSinceInstall = (DateTimeOffset.UtcNow - Settings.InstallationDate).TotalDays;
		// The branches form an else-if chain, so at most one prompt appears per call. Each branch
		// sets its flag before showing anything, so that prompt is not offered again.
		if (Settings.StartupCount >= 5 && daysSinceInstall > 5 && !Settings.ReviewPromptShown && !Settings.RatingGiven)
		{
			Settings.ReviewPromptShown = true;
			var props = new Dictionary<string, object>
			{
				["startupCount"] = Settings.StartupCount,
				["daysSinceInstall"] = (int)daysSinceInstall
			};
			Tools.LogEvent("reviewPrompt", props);
			Tools.ShowDialog(Tools.GetString("RatePromptConfirm"), Tools.GetString("NotNow"), Tools.GetString("RatePromptBody"), Tools.GetString("RatePromptHeader"),
				() =>
				{
					Tools.LogEvent("reviewGiven", props);
					Settings.RatingGiven = true;
					Tools.OpenReviewView();
				});
		}
		else if (!Settings.CrossPlatformPromptShown && Settings.StartupCount >= 9)
		{
			// The flag is set even when sync is on and nothing is shown, so users with sync
			// enabled never see this prompt.
			Settings.CrossPlatformPromptShown = true;
			if (Settings.SyncMode == SyncMode.Disabled)
				Tools.ShowDialog(Tools.GetString("LetMeSee"), Tools.GetString("NotNow"), Tools.GetString("DesktopAppPromptBody"), Tools.GetString("DesktopAppPromptHeader"),
					CrossPlatformLinkClicked);
		}
		else if (!Settings.MoreAppsShown && Settings.StartupCount >= 20)
		{
			Settings.MoreAppsShown = true;
			Tools.ShowMoreAppsPrompt();
		}
		else if (!Settings.UnaskedReviewPromptShown && !Settings.RatingGiven && 
		         Tools.RunningActivity is { } runningActivity && Settings.StartupCount >= 14 && daysSinceInstall >= 14)
		{
			Tools.LogEvent("unaskedReviewPrompt", new Dictionary<string, object> {
				["startupCount"] = Settings.StartupCount.ToString(),
				["daysSinceInstall"] = ((int)daysSinceInstall).ToString()
			});
			var reviewManager = ReviewManagerFactory.Create(runningActivity);
			var request = reviewManager.RequestReviewFlow();
			request.AddOnCompleteListener(new InAppReviewCompleteListener(reviewManager, runningActivity));
		}
	}
	public static void ShowProFeaturePrompt()
	{
		Tools.ShowDialog(Tools.GetString("LetMeSee"), Tools.GetString("NotNow"), Tools.GetString("TrialVersionExpiredBody"), Tools.GetString("TrialVersionExpiredHeader"),
			() => { Tools.RunningActivity.StartActivity(new Intent(Tools.RunningActivity, typeof(IapActivity))); });
	}

	public static void ShowBackupPromptIfNeeded()
	{
		// The reminder appears at most once every 30 days, and only while sync is disabled. The
		// time is saved before the dialog is shown.
		if (DateTimeOffset.UtcNow - Settings.LastBackupPromptShown < TimeSpan.FromDays(30) || Settings.SyncMode != SyncMode.Disabled) return;
		Settings.LastBackupPromptShown = DateTimeOffset.UtcNow;
		Tools.ShowInfoDialog(Tools.GetString("BackupPromptMessage"), Tools.GetString("Attention"));
	}
	
	public static void CrossPlatformLinkClicked()
	{
		Settings.CrossPromoLinkClicked = true;
		Tools.LaunchUri($"https://vendor.example/subtotal?app={AppInfo.Name}&os=Android & ChromeOS");
	}

	public static List<Client> GetClients()
	{
		// Blank buyer names are skipped. For each distinct buyer name (compared exactly, so
		// differences in case count), the invoice with the highest InvoiceId is kept, since
		// DistinctBy keeps the first occurrence after the descending sort. The clients are then
		// sorted by name.
		return DatabaseHelper.AllInvoices.Where(x => !string.IsNullOrWhiteSpace(x.BuyerName))
				.OrderByDescending(x => x.InvoiceId).DistinctBy(x => x.BuyerName).Select(x => new Client(x))
				.OrderBy(x => x.Name).ToList();
	}

	public static System.Drawing.Color ManipulateColor(System.Drawing.Color color, float factor)
	{
		// A positive factor moves each channel toward 255: R = 100 with factor 0.5 gives 155 × 0.5
		// + 100 = 177.5, which becomes 177. A zero or negative factor scales toward 0: factor -0.2
		// turns 100 into 80. Alpha is kept in both cases.
		if (factor > 0)
			return System.Drawing.Color.FromArgb(color.A, (byte)((255 - color.R) * factor + color.R), (byte)((255 - color.G) * factor + color.G), (byte)((255 - color.B) * factor + color.B));
		return System.Drawing.Color.FromArgb(color.A, (byte)((1 + factor) * color.R), (byte)((1 + factor) * color.G), (byte)((1 + factor) * color.B));
	}

	public static Invoice? GetInvoiceFromWorkingHours(int version, string minAppVersion, string invoiceJson)
	{
		// Only format version 1 is understood. A newer payload shows a toast naming the minimum
		// app version required and returns null.
		if (version > 1)
		{
			Tools.ShowToast(string.Format(Tools.GetString("UpdateAppPrompt"), minAppVersion));
			return null;
		}
		
		var decodedInvoice = JsonSerializer.Deserialize<WorkingHoursInvoice>(invoiceJson, WorkingHoursJsonContext.Default.WorkingHoursInvoice);
		var invoice = Invoice.CreateNew();
		if (decodedInvoice.Currency is { } currency)
		{
			// The currency is matched by code or by symbol and applied only when exactly one
			// currency matches. An ambiguous symbol leaves the new invoice's default currency in
			// place.
			var currencies = Currency.All.Where(x => x.Name == currency || x.Symbol == currency).ToList();
			if (currencies.Count == 1) invoice.Currency = currencies[0].Name;
		}

		foreach (var workingHoursInvoiceItem in decodedInvoice.Items)
		{
			var invoiceItem = invoice.AddLineItem();
			invoiceItem.Name = workingHoursInvoiceItem.Name;
			// Imported quantities are rounded to two places, while unit prices are copied
			// unchanged.
			invoiceItem.Quantity = Round(workingHoursInvoiceItem.Quantity);
			invoiceItem.UnitPrice = workingHoursInvoiceItem.UnitPrice;
		}

		return invoice;
	}
	
	public static string LocalizedString(string key, string lng)
	{
		var resources = Application.Context.Resources;
		// The resource is found by name at runtime. GetIdentifier returns 0 when no string with
		// that key exists.
		var resourceId = resources.GetIdentifier(key, "string", Application.Context.PackageName);
		var configuration = new Configuration(resources.Configuration);
		// Only the language part of the code is used, so "pt-BR" and "pt-PT" both load the "pt"
		// resources.
		configuration.SetLocale(new Java.Util.Locale(lng.Split("-")[0]));
		return Application.Context.CreateConfigurationContext(configuration).Resources.GetString(resourceId);
	}

	public static void ShowResetDatabasePrompt()
	{
		Tools.ConfirmDelete(Tools.GetString("Reset"), Tools.GetString("DeleteDatabaseConfirmation"), Tools.GetString("AreYouSure"),
		() =>
		{
			// The database is reset only after the user confirms the dialog.
			DatabaseHelper.ResetDatabase();
			ShowToast(Tools.GetString("ResetSuccess"));
		});
	}

	public static async Task ImportDatabase(Stream inputStream)
	{
		await DatabaseHelper.ApplyNewDatabase(inputStream);
		ShowToast(Tools.GetString("ImportSuccess"));
		// The app restarts after the new database has been applied, so every screen reloads from
		// the imported data.
		App.Restart();
	}
	
	public static void MoveInvoiceItemInList(int fromPosition, int toPosition, SortedObservableCollection<InvoiceItem> items)
	{
		// The item moves one step at a time by swapping neighbours. Moving from 0 to 2 swaps
		// positions 0 and 1, then 1 and 2. Each step expects the moved item to be at the index the
		// previous swap gave it.
		if (fromPosition < toPosition)
		{
			for (var i = fromPosition; i < toPosition; i++)
			{
				SwapItems(i, i + 1, items);
			}
		}
		else
		{
			for (var i = fromPosition; i > toPosition; i--)
			{
				SwapItems(i, i - 1, items);
			}
		}
	}
	
	static void SwapItems(int fromPosition, int toPosition, SortedObservableCollection<InvoiceItem> items)
	{
		var item1 = items[fromPosition];
		var item2 = items[toPosition];
		// The two OrderIndex values are exchanged, and only item1 is passed to RearrangeItem to be
		// repositioned in the sorted collection.
		item1.OrderIndex = toPosition;
		item2.OrderIndex = fromPosition;
		items.RearrangeItem(item1);
	}

	public static void MoveInvoiceTypeInList(int fromPosition, int toPosition, SortedObservableCollection<InvoiceType> items)
	{
		if (fromPosition < toPosition)
		{
			for (var i = fromPosition; i < toPosition; i++)
			{
				SwapInvoiceTypes(i, i + 1, items);
			}
		}
		else
		{
			for (var i = fromPosition; i > toPosition; i--)
			{
				SwapInvoiceTypes(i, i - 1, items);
			}
		}
	}

	static void SwapInvoiceTypes(int fromPosition, int toPosition, SortedObservableCollection<InvoiceType> items)
	{
		var item1 = items[fromPosition];
		var item2 = items[toPosition];
		item1.OrderIndex = toPosition;
		item2.OrderIndex = fromPosition;
		items.RearrangeItem(item1);
	}
	
	public static void ShowToast(string message, string heading = "", bool isError = false)
	{
		Tools.ShowToast(message);
	}
}
