using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using Google.Android.Material.AppBar;
using Google.Android.Material.BottomNavigation;
using MeltaRo;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace SubTotal;

/// <summary>
/// The main screen: a toolbar over one of the four screens, chosen with the bottom navigation.
/// </summary>
[Activity(Label = "SubTotal", MainLauncher = true, Theme = "@style/MyTheme", ConfigurationChanges = Tools.HandledChanges)]
internal sealed class MainActivity : AppCompatActivity
{
    /// <summary>
    /// A fresh start of the main screen, on top of nothing else.
    /// </summary>
    public static Intent GetIntent(Context context) =>
        new Intent(context, typeof(MainActivity)).SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.activity_main);
        SetSupportActionBar(FindViewById<MaterialToolbar>(Resource.Id.topAppBar));

        var navigation = FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
        navigation.ItemSelected += (s, e) =>
        {
            ShowFragment(e.Item.ItemId switch
            {
                Resource.Id.nav_invoice_types => new InvoiceTypesFragment(),
                Resource.Id.nav_my_company => new MyCompanyFragment(),
                Resource.Id.nav_settings => new SettingsFragment(),
                _ => new InvoicesFragment()
            });
            e.Handled = true;
        };
        ShowFragment(new InvoicesFragment());

        Helper.CheckWhatsNew(this);
        Helper.CheckBlockedBackgroundTask(this);
        App.TryResetProFeatures();
    }

    /// <summary>
    /// Shows the fragment unless one of its type is already shown; force shows it anyway, e.g. to
    /// rebuild a screen for another company.
    /// </summary>
    public void ShowFragment(Fragment fragment, bool force = false)
    {
        if (!force && SupportFragmentManager.FindFragmentById(Resource.Id.fragment_container)?.GetType() == fragment.GetType())
            return;
        SupportFragmentManager.BeginTransaction().Replace(Resource.Id.fragment_container, fragment).Commit();
    }
}
