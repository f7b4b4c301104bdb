/*
 * Declares a package lookup contract whose methods return an int and exchange sizes by reference,
 * plus a set of provider receipt states.
 */
using System;
using System.IO;
using System.Text;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Path = System.IO.Path;
using SystemColors = System.Windows.SystemColors;

namespace UsageWidget {
internal interface ICodexPackageApi {
    /// <summary>
    /// count and length are ref, so an implementation can write sizes back to the caller.
    /// </summary>
    int GetPackages(string family, ref uint count, nint[] names, ref uint length, nint buffer);
    int GetPath(string fullName, ref uint length, StringBuilder path);
}
/// <summary>
/// None is the default value, being first and mapped to zero.
/// </summary>
internal enum ProviderReceiptState { None, Waiting, QuotaUnavailable, Received, ResetWaiting }
}
