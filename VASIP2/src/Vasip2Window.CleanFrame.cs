/*
 * Decides whether one reported frame state has every layout and interaction flag set.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form {
    private bool IsCleanFrame(object item) {
        // Serializing and then deserializing turns any object, including an anonymous one, into a
        // lookup of its property values by name.
        var row = json.Deserialize<Dictionary<string, object>>(json.Serialize(item));
        // A missing key throws, and a null value converts to false, which fails the check.
        return new[] {"noteCentered", "noteFits", "buttonsReady", "linkClickable", "titleDraggable", "bannerTitleTransparent", "bannerLinkClickable", "noteDraggable"}.All(key => Convert.ToBoolean(row[key]));
    }
}
