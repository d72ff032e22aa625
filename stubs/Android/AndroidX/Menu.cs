// Stand-in of the Android platform: AndroidX.AppCompat menus (items, groups, sub-menus) shared by toolbars, popups and options menus.
using Android.Content;
using Android.Content.Res;
using Android.Views;

namespace AndroidX.AppCompat.View.Menu
{
	public class MenuBuilder : Java.Lang.Object, IMenu
	{
		readonly List<MenuItemImpl> items = new();
		readonly Dictionary<int, bool> exclusiveGroups = new();

		public MenuBuilder(Context context) { Context = context; }

		public Context Context { get; }

		/// <summary>Items in display order: by order, then as added.</summary>
		internal IEnumerable<MenuItemImpl> Items => items.OrderBy(i => i.Order);

		/// <summary>
		/// The flag is dropped, so nothing here changes for icons, unlike AndroidX, where
		/// MenuBuilder records it so icons show in overflow and popup menus.
		/// </summary>
		public void SetOptionalIconsVisible(bool visible) { }

		// An item of another menu shown here too (a toolbar sub-menu opened as a popup).
		internal void Adopt(MenuItemImpl item) => items.Add(item);

		public IMenuItem Add(int groupId, int itemId, int order, int titleRes) => Add(groupId, itemId, order, Context.GetString(titleRes));

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new MenuItemImpl(this, groupId, itemId, order, title);
			// A group made checkable or exclusive also applies to items added to it later.
			// AndroidX's setGroupCheckable changes only the items already present.
			if (exclusiveGroups.TryGetValue(groupId, out var exclusive)) {
				item.SetCheckable(true);
				item.Exclusive = exclusive;
			}
			items.Add(item);
			return item;
		}

		public IMenuItem Add(string title) => Add(0, 0, 0, title);

		public ISubMenu AddSubMenu(int groupId, int itemId, int order, string title)
		{
			var item = (MenuItemImpl)Add(groupId, itemId, order, title);
			item.Sub = new SubMenuBuilder(Context, item);
			return item.Sub;
		}

		public IMenuItem FindItem(int id)
		{
			foreach (var item in items) {
				if (item.ItemId == id)
					return item;
				if (item.Sub?.FindItem(id) is IMenuItem found)
					return found;
			}
			return null;
		}

		public IMenuItem GetItem(int index) => Items.ElementAt(index);
		public int Size() => items.Count;
		public bool HasVisibleItems => items.Any(i => i.IsVisible);

		public void SetGroupCheckable(int group, bool checkable, bool exclusive)
		{
			exclusiveGroups[group] = exclusive;
			foreach (var item in items.Where(i => i.GroupId == group)) {
				item.SetCheckable(checkable);
				item.Exclusive = exclusive;
			}
		}

		public void SetGroupVisible(int group, bool visible)
		{
			foreach (var item in items.Where(i => i.GroupId == group))
				item.SetVisible(visible);
		}

		/// <summary>
		/// Every item with the id is removed. AndroidX removes only the first match.
		/// </summary>
		public void RemoveItem(int id) => items.RemoveAll(i => i.ItemId == id);
		public void Clear() => items.Clear();

		// An exclusive group keeps one item checked.
		internal void Checked(MenuItemImpl item)
		{
			if (item.Exclusive)
				foreach (var other in items.Where(i => i != item && i.GroupId == item.GroupId))
					other.UncheckSilently();
		}
	}

	public class SubMenuBuilder : MenuBuilder, ISubMenu
	{
		internal SubMenuBuilder(Context context, MenuItemImpl item) : base(context) { Item = item; }

		public IMenuItem Item { get; }
	}

	public sealed class MenuItemImpl : Java.Lang.Object, IMenuItem
	{
		readonly MenuBuilder menu;
		bool isChecked;

		internal MenuItemImpl(MenuBuilder menu, int groupId, int itemId, int order, string title)
		{
			this.menu = menu;
			GroupId = groupId;
			ItemId = itemId;
			Order = order;
			Title = title;
		}

		internal string Title { get; private set; }
		internal int IconRes { get; private set; }
		internal bool Exclusive { get; set; }
		internal SubMenuBuilder Sub { get; set; }
		internal string ShowAsAction { get; set; }

		public int ItemId { get; }
		public int GroupId { get; }
		public int Order { get; }
		public Java.Lang.ICharSequence TitleFormatted => new Java.Lang.String(Title);
		public bool IsChecked => isChecked;
		public bool IsCheckable { get; private set; }
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;
		public bool HasSubMenu => Sub != null;
		public ISubMenu SubMenu => Sub;

		public IMenuItem SetTitle(string title) { Title = title; return this; }
		public IMenuItem SetTitle(int title) { Title = menu.Context.GetString(title); return this; }
		public IMenuItem SetIcon(int iconRes) { IconRes = iconRes; return this; }
		public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		/// <summary>
		/// The tint is ignored, unlike AndroidX, which stores the tint list and applies it to the
		/// icon.
		/// </summary>
		public IMenuItem SetIconTintList(ColorStateList tint) => this;

		public IMenuItem SetChecked(bool @checked)
		{
			isChecked = @checked;
			if (@checked)
				menu.Checked(this);
			return this;
		}

		internal void UncheckSilently() => isChecked = false;
	}
}
