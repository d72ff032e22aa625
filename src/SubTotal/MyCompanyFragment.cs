/*
 * Edits the active company's profile (name, address, contact and payment details, accent color,
 * logo image and PDF font) and lets the user switch to or add a company. Every edit writes
 * straight into the company object taken from App and raises a change flag. TrySaveCompany
 * persists that object through DatabaseHelper only when the flag is up, and runs on stop and
 * before any company switch. Logo and font arrive through activity-result launchers registered
 * while the view is built, and color arrives from a dialog through the listener interface.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Activity.Result.Contract;
using static AndroidX.Activity.Result.Contract.ActivityResultContracts;
using AndroidX.Activity.Result;
using AndroidX.Fragment.App;
using Google.Android.Material.TextField;
using Java.IO;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using MeltaRo;
using Uri = Android.Net.Uri;

namespace SubTotal;

sealed class MyCompanyFragment : AndroidX.Fragment.App.Fragment, IOnColorSelectedListener
{
    #region Variables

    /// <summary>
    /// Read once when the fragment is constructed; switching companies shows a new fragment, which
    /// reads App.MyCompany again, instead of re-pointing this field.
    /// </summary>
    Company Company = App.MyCompany;
    ActivityResultLauncher pickLogoLauncher;
    ActivityResultLauncher pickFontLauncher;

    TextInputLayout colorPickerWrapper;
    TextInputEditText name, address, contactInfo, paymentInfo;
    MaterialAutoCompleteTextView colorPicker, activeCompanyPicker;

    Google.Android.Material.Button.MaterialButton companyLogoBtn, removeLogoBtn, fontBtn, removeFontBtn;

    /// <summary>
    /// Raised by every edit handler and cleared only by TrySaveCompany, so it marks edits not yet
    /// written to the database.
    /// </summary>
    bool changesMade;

    #endregion

    #region Functions

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        var fragmentView = inflater.Inflate(Resource.Layout.fragment_my_company, container, false);

        // Company
        activeCompanyPicker = fragmentView.FindViewById<MaterialAutoCompleteTextView>(Resource.Id.company_field);
        activeCompanyPicker.Adapter = new CompaniesAdapter(Context);
        activeCompanyPicker.Text = string.IsNullOrEmpty(Company.Name) ? " " : Company.Name;
        // Pending edits of the current company are saved first, before the active company can
        // change underneath them.
        activeCompanyPicker.ItemClick += (s, e) =>
        {
            TrySaveCompany();
            // A position one past the last company is treated as the add-company entry.
            if (e.Position == App.MyCompanies.Count)
            {
                DatabaseHelper.AddCompany();
            }
            else if (App.MyCompanies[e.Position] != Company)
            {
                App.SetActiveCompany(App.MyCompanies[e.Position]);
            }
            else
            {
                // Choosing the company already shown only restores the displayed name and skips
                // rebuilding the screen.
                activeCompanyPicker.Text = string.IsNullOrEmpty(Company.Name) ? " " : Company.Name;
                return;
            }
            (Activity as MainActivity).ShowFragment(new MyCompanyFragment(), true);
        };

        // Name
        name = fragmentView.FindViewById<TextInputEditText>(Resource.Id.name_field);
        name.Text = Company.Name;
        // Handlers are attached after the initial texts are set, so loading the saved values does
        // not count as a change.
        name.TextChanged += EditText_TextChanged;

        // Address
        address = fragmentView.FindViewById<TextInputEditText>(Resource.Id.address_field);
        address.Text = Company.Address;
        address.TextChanged += EditText_TextChanged;

        // Contact Info
        contactInfo = fragmentView.FindViewById<TextInputEditText>(Resource.Id.contact_info_field);
        contactInfo.Text = Company.ContactInfo;
        contactInfo.TextChanged += EditText_TextChanged;

        // Payment Info
        paymentInfo = fragmentView.FindViewById<TextInputEditText>(Resource.Id.payment_info_field);
        paymentInfo.Text = Company.PaymentInfo;
        paymentInfo.TextChanged += EditText_TextChanged;

        // Color
        colorPickerWrapper = fragmentView.FindViewById<TextInputLayout>(Resource.Id.color_picker_wrapper);
        colorPickerWrapper.SetStartIconTintList(ColorStateList.ValueOf(Android.Graphics.Color.ParseColor(Company.Color)));
        colorPickerWrapper.EndIconVisible = false;
        colorPicker = fragmentView.FindViewById<MaterialAutoCompleteTextView>(Resource.Id.color_picker);
        colorPicker.Text = Tools.ToHex(ColorConverters.FromHex(Company.Color));
        // The dialog is shown with the tag "color", the same tag OnAttach looks up to reconnect
        // this listener.
        colorPicker.Click += (s, e) =>
        {
            var dialog = ColorDialog.NewInstance(Company.Color, Resource.String.accent_color);
            dialog.SetOnColorSelectedListener(this);
            dialog.ShowAllowStateLoss(Activity.SupportFragmentManager, "color");
        };

        // Logo
        removeLogoBtn = fragmentView.FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.remove_logo_btn);
        removeLogoBtn.Click += (s, e) =>
        {
            changesMade = true;
            Company.Logo = null;
            UpdateLogoButtons();
        };

        companyLogoBtn = fragmentView.FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.company_logo_btn);
        // The launcher is read when the button is clicked, so it can be assigned only after this
        // handler is set up.
        companyLogoBtn.Click += (s, e) => Tools.PickFile(pickLogoLauncher, "image/*");
        UpdateLogoButtons();
        // AndroidX requires launchers to be registered before the fragment is started, which is
        // why this happens during view creation.
        pickLogoLauncher = RegisterForActivityResult(new GetContent(), new ContentResultCallback(
            async (Uri uri) =>
            {
                if (uri == null)
                {
                    return;
                }
                changesMade = true;
                // A null result from a failed compression falls back to the existing logo, so a
                // bad pick never clears it.
                var company = Company;
                company.Logo = await CompressAndSaveImage(uri) ?? company.Logo;
                UpdateLogoButtons();
            }));

        // Font
        removeFontBtn = fragmentView.FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.remove_font_btn);
        removeFontBtn.Click += (s, e) =>
        {
            changesMade = true;
            Company.Font = null;
            UpdateFontButtons();
        };

        fontBtn = fragmentView.FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.font_btn);
        fontBtn.Click += (s, e) =>
        {
            // Picking a font is limited to the pro version; otherwise the upgrade prompt is shown.
            if (App.IsProVersion)
            {
                Tools.PickFile(pickFontLauncher, "font/ttf");
            }
            else
            {
                Helper.ShowProFeaturePrompt();
            }
        };
        UpdateFontButtons();
        pickFontLauncher = RegisterForActivityResult(new GetContent(), new ContentResultCallback(
            async (Uri uri) =>
            {
                // Absent or unreadable URIs stop here, leaving the font and the change flag
                // untouched.
                if (!IOUtil.CanReadUri(uri)) { return; }
                try
                {
                    var bytes = await uri.ReadPickedFile();
                    using (var stream = new System.IO.MemoryStream(bytes))
                    {
                        // The font object is built only as a check: if the bytes do not load as a
                        // TrueType font, PdfException skips the assignment and shows its message
                        // instead.
                        _ = new PdfTrueTypeFont(stream, 10);
                        Company.Font = bytes;
                        changesMade = true;
                        UpdateFontButtons();
                    }
                }
                catch (PdfException ex) { Tools.ShowToast(ex.Message); }
            }));

        return fragmentView;
    }

    public override void OnAttach(Context context)
    {
        base.OnAttach(context);
        // Dialogs restored by the fragment manager after recreation still point at the old
        // fragment instance, so their listener is set again to this one.
        if (Activity is FragmentActivity activity)
        {
            (activity.SupportFragmentManager.FindFragmentByTag("color") as ColorDialog)?.SetOnColorSelectedListener(this);
            (activity.SupportFragmentManager.FindFragmentByTag("cholorWheel") as ColorWheelDialog)?.SetOnColorSelectedListener(this);
        }
    }

    #region Button Updaters

    void UpdateLogoButtons()
    {
        if (Company.Logo is { } bytes)
        {
            var logo = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
            // On a MaterialButton an icon size of 0 means the drawable's own size; clearing tint
            // and text lets the logo show untinted and alone.
            companyLogoBtn.IconSize = 0;
            companyLogoBtn.Icon = new BitmapDrawable(Resources, logo);
            companyLogoBtn.IconTint = null;
            companyLogoBtn.Text = null;
        }
        else
        {
            // With no logo, the button shows an 18dp tinted placeholder icon and the choose-image
            // label.
            companyLogoBtn.IconSize = Tools.DpToPxRounded(18);
            companyLogoBtn.SetIconResource(Resource.Drawable.ic_photo_24dp);
            companyLogoBtn.SetIconTintResource(Resource.Color.sub_red);
            companyLogoBtn.Text = Tools.GetString(Resource.String.choose_image);
        }

        removeLogoBtn.Visibility = Tools.SetVisible(Company.Logo != null);
    }

    void UpdateFontButtons()
    {
        // With no font, the button asks to choose a file; otherwise it shows the file label
        // followed by the font's name.
        fontBtn.Text = Company.Font == null ? Tools.GetString(Resource.String.choose_file) : Tools.GetString(Resource.String.file) + ": " + Company.FontName;
        removeFontBtn.Visibility = Tools.SetVisible(Company.Font != null);
    }

    #endregion

    /// <summary>
    /// Downscales the picked image to fit the logo size limit and returns PNG bytes, or null on any
    /// failure.
    /// </summary>
    static async Task<byte[]> CompressAndSaveImage(Uri uri)
    {
        try
        {
            using var afd = Android.App.Application.Context.ContentResolver.OpenAssetFileDescriptor(uri, "r");
            var fd = afd.FileDescriptor;

            // This first pass reads only the image dimensions, without allocating pixels.
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            await BitmapFactory.DecodeFileDescriptorAsync(fd, null, options);

            // Only images whose ratio exceeds 1 are shrunk; for example, 4000x3000 with a ratio of
            // 4 gives a target of 1000x750.
            var ratio = Math.Max(options.OutHeight, options.OutWidth) / Helper.LogoMaxLongestEdge;
            var newWidth = ratio > 1 ? (int)(options.OutWidth / ratio) : options.OutWidth;
            var newHeight = ratio > 1 ? (int)(options.OutHeight / ratio) : options.OutHeight;

            var inSampleSize = 1;

            if (options.OutHeight > newHeight || options.OutWidth > newWidth)
            {
                var halfHeight = (int)(options.OutHeight / 2.0);
                var halfWidth = (int)(options.OutWidth / 2.0);

                // The sample size doubles while both halved sides stay above the target, so the
                // decoded image is never smaller than the target. For 4000x3000, halves are 2000
                // and 1500: step one passes and gives 2, step two fails at 750, so the image
                // decodes at 2000x1500.
                while ((halfHeight / inSampleSize) > newHeight
                    && (halfWidth / inSampleSize) > newWidth)
                {
                    inSampleSize *= 2;
                }
            }

            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;

            // The second pass decodes the real pixels at the reduced sample size, keeping memory
            // lower than a full-size decode.
            var bitmap = await BitmapFactory.DecodeFileDescriptorAsync(fd, null, options);
            // The exact target size is reached here, since sampling only works in powers of two.
            bitmap = Bitmap.CreateScaledBitmap(bitmap, newWidth, newHeight, true);

            using (var stream = new System.IO.MemoryStream())
            {
                // PNG is lossless, so Android ignores the quality value.
                await bitmap.CompressAsync(Bitmap.CompressFormat.Png, 60, stream);

                // Closes the descriptor as soon as it is read; the using closes it if decoding throws.
                afd.Close();
                afd.Dispose();
                return stream.ToArray();
            }
        }
        catch (Exception ex)
        {
            // A file that is no image decodes to no bitmap, and scaling that throws.
            ex.LogException();
            Tools.ShowToast("Error: Could not retrieve data");
            // A null result leaves the logo as it was.
            return null;
        }
    }

    /// <summary>
    /// Applies a color picked in the dialog the same way the view setup does: stores it on the
    /// company, tints the icon and shows the hex text.
    /// </summary>
    public void OnColorSelected(string newColor, string key, bool amoledChanged)
    {
        changesMade = true;
        Company.Color = newColor;
        colorPickerWrapper.SetStartIconTintList(ColorStateList.ValueOf(Android.Graphics.Color.ParseColor(newColor)));
        colorPicker.Text = Tools.ToHex(ColorConverters.FromHex(newColor));
    }

    /// <summary>
    /// One handler serves all four text fields and tells them apart by sender.
    /// </summary>
    void EditText_TextChanged(object sender, TextChangedEventArgs e)
    {
        changesMade = true;

        if (sender == name)
        {
            Company.Name = name.Text;
            // The company picker mirrors the name as it is typed, showing a single space when it
            // is empty.
            activeCompanyPicker.Text = string.IsNullOrEmpty(Company.Name) ? " " : Company.Name;
        }
        else if (sender == address)
        {
            Company.Address = address.Text;
        }
        else if (sender == contactInfo)
        {
            Company.ContactInfo = contactInfo.Text;
        }
        else if (sender == paymentInfo)
        {
            Company.PaymentInfo = paymentInfo.Text;
        }
    }

    /// <summary>
    /// Leaving the screen writes pending edits, so changes persist without an explicit save action.
    /// </summary>
    public override void OnStop()
    {
        base.OnStop();
        TrySaveCompany();
    }

    void TrySaveCompany()
    {
        if (changesMade)
        {
            DatabaseHelper.UpdateCompany(Company);
        }
        // The flag is cleared even when nothing was saved, so a repeated call writes nothing more.
        changesMade = false;
    }

    #endregion
}
