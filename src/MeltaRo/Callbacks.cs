/*
 * Adapters that turn Android and AndroidX listener interfaces into calls of C# delegates. The
 * activity-result callbacks receive a Java object, cast it to the type their result contract
 * returns, and pass it to the delegate. The page-change and back-press classes forward their
 * events to a delegate or a handler object.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Net;
using AndroidX.Activity.Result;
using AndroidX.ViewPager2.Widget;
using Java.Lang;
using Java.Util;
using System;
using System.Collections.Generic;
using Object = Java.Lang.Object;
using Boolean = Java.Lang.Boolean;
using Uri = Android.Net.Uri;

#nullable enable

namespace MeltaRo
{
    internal sealed class MyOnPageChangeCallback : ViewPager2.OnPageChangeCallback
    {
        Action<int>? pageSelectedCallback;
        Action<int>? pageScrollCallback;

        public MyOnPageChangeCallback(Action<int> pageSelectedCallback, Action<int>? pageScrollCallback = null)
        {
            this.pageSelectedCallback = pageSelectedCallback;
            this.pageScrollCallback = pageScrollCallback;
        }

        public override void OnPageSelected(int position) => pageSelectedCallback?.Invoke(position);

#pragma warning disable CA1422
        /// <summary>
        /// Receives the ViewPager2 scroll state (idle, dragging or settling), not a page position,
        /// although it uses the same Action&lt;int&gt; type as page selection.
        /// </summary>
        public override void OnPageScrollStateChanged(int state) => pageScrollCallback?.Invoke(state);
#pragma warning restore CA1422
    }

    internal sealed class ActivityResultCallback(Action<ActivityResult>? callback) : Object, IActivityResultCallback
    {
        Action<ActivityResult>? callback = callback;

        /// <summary>
        /// The delegate is called without a null check, so a non-null one must be supplied; the
        /// same holds for the other result callbacks here.
        /// </summary>
        public void OnActivityResult(Object? p0) => callback!((ActivityResult)p0!);
    }

    internal sealed class ContentResultCallback(Action<Uri>? callback) : Object, IActivityResultCallback
    {
        Action<Uri>? callback = callback;

        public void OnActivityResult(Object? p0) => callback!((Uri)p0!);
    }

    internal sealed class RequestPermissionCallback(Action<bool>? callback) : Object, IActivityResultCallback
    {
        Action<bool>? callback = callback;

        public void OnActivityResult(Object? p0) => callback!((bool)p0!);
    }

    internal sealed class RequestMultiplePermissionCallback(Action<Dictionary<string, bool>>? callback) : Object, IActivityResultCallback
    {
        Action<Dictionary<string, bool>>? callback = callback;

        /// <summary>
        /// Builds a C# dictionary mapping each permission to whether it was granted. The map may
        /// arrive as a Java IMap or as a JavaDictionary. Each value may be a Java Boolean or
        /// something the bool cast converts. Any other result shape gives the callback an empty
        /// dictionary.
        /// </summary>
        public void OnActivityResult(Object? p0)
        {
            var dict = new Dictionary<string, bool>();
            if (p0 is IMap jmap)
            {
                foreach (string key in jmap.KeySet()!)
                {
                    var jval = jmap.Get((Object?)key);
                    dict[key] = jval is Boolean jb ? jb.BooleanValue() : (bool)jval!;
                }
            }
            else if (p0 is Android.Runtime.JavaDictionary jdict)
            {
                foreach (string key in jdict.Keys!)
                {
                    var val = jdict[key]!;
                    dict[key] = val is Boolean jb ? jb.BooleanValue() : (bool)val;
                }
            }
            callback!(dict);
        }
    }

    /// <summary>
    /// Passing true creates the callback already enabled. The handler receives this instance so it
    /// can disable or remove it.
    /// </summary>
    internal sealed class MyOnBackPressedCallback(IHandleOnBackPressed cb) : AndroidX.Activity.OnBackPressedCallback(true)
    {
        IHandleOnBackPressed cb = cb;

        public override void HandleOnBackPressed() => cb.HandleOnBackPressed(this);
    }
}
