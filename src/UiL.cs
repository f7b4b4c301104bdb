using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace UsageWidget
{
    /// <summary>
    /// Interface text tracking for the Localized* controls. Callers assign Korean text straight to
    /// the registered property; a coercion keeps that value as the source and shows L.Text(source),
    /// so UiL never writes the property itself and a shown translation is never taken for a source.
    /// Refresh re-coerces every live tracked element after L.Language changes.
    /// </summary>
    internal static class UiL
    {
        private sealed class State
        {
            internal string Source;
            internal bool Raw;
        }

        /// <summary>
        /// The translated property of each registered type; null when the type translates none.
        /// </summary>
        private static readonly Dictionary<Type, DependencyProperty> Properties = new Dictionary<Type, DependencyProperty>();
        /// <summary>
        /// Localized type to the stock WPF type whose implicit style it takes.
        /// </summary>
        private static readonly Dictionary<Type, Type> StockTypes = new Dictionary<Type, Type>();
        private static readonly ConditionalWeakTable<DependencyObject, State> States = new ConditionalWeakTable<DependencyObject, State>();
        // Weak references only, so a closed window and its controls can still be collected.
        private static readonly List<WeakReference<FrameworkElement>> Tracked = new List<WeakReference<FrameworkElement>>();
        private static readonly List<WeakReference<ResourceDictionary>> StyleSets = new List<WeakReference<ResourceDictionary>>();
        private static int pruneAt = 256;

        /// <summary>
        /// Called from a static constructor, before any instance exists. The property's coercion
        /// for that type wraps the one the base type already has (TextBlock turns null into "").
        /// </summary>
        internal static void Register(Type type, DependencyProperty property)
        {
            Properties[type] = property;
            if (property == null) return;
            CoerceValueCallback inner = property.GetMetadata(type.BaseType).CoerceValueCallback;
            property.OverrideMetadata(type, new FrameworkPropertyMetadata { CoerceValueCallback = (d, value) => Show(d, inner == null ? value : inner(d, value)) });
        }

        internal static void Track(FrameworkElement element, Type stockType)
        {
            Type type = element.GetType();
            if (type != stockType && !StockTypes.ContainsKey(type))
            {
                // A type seen for the first time also gets its style in every dictionary that
                // AddStyles has already prepared.
                StockTypes[type] = stockType;
                foreach (ResourceDictionary resources in Live(StyleSets)) AddStyle(resources, type, stockType);
            }
            if (PropertyOf(type) == null) return;
            if (Tracked.Count >= pruneAt)
            {
                Tracked.RemoveAll(reference => !reference.TryGetTarget(out _));
                pruneAt = Math.Max(256, Tracked.Count * 2);
            }
            Tracked.Add(new WeakReference<FrameworkElement>(element));
        }

        /// <summary>
        /// The element keeps its text exactly as assigned, in every language.
        /// </summary>
        internal static void Raw(DependencyObject element)
        {
            Preserve(element, true);
        }

        /// <summary>
        /// True shows the assigned text untranslated; false translates it again.
        /// </summary>
        internal static void Preserve(DependencyObject element, bool preserve)
        {
            States.GetOrCreateValue(element).Raw = preserve;
            DependencyProperty property = PropertyOf(element.GetType());
            if (property != null) element.CoerceValue(property);
        }

        /// <summary>
        /// The untranslated text last assigned to the property; for an untracked property the
        /// text shown.
        /// </summary>
        internal static string Source(DependencyObject element, DependencyProperty property)
        {
            State state;
            if (property == PropertyOf(element.GetType()) && States.TryGetValue(element, out state) && state.Source != null) return state.Source;
            return element.GetValue(property) as string ?? "";
        }

        internal static void Refresh()
        {
            Tracked.RemoveAll(reference => !reference.TryGetTarget(out _));
            foreach (FrameworkElement element in Live(Tracked)) element.CoerceValue(PropertyOf(element.GetType()));
        }

        /// <summary>
        /// Implicit styles are found by the element's own type, so each Localized* type gets a
        /// style based on the one the dictionary holds for its stock type.
        /// </summary>
        internal static void AddStyles(ResourceDictionary resources)
        {
            StyleSets.RemoveAll(reference => !reference.TryGetTarget(out _));
            StyleSets.Add(new WeakReference<ResourceDictionary>(resources));
            foreach (KeyValuePair<Type, Type> pair in StockTypes) AddStyle(resources, pair.Key, pair.Value);
        }

        private static void AddStyle(ResourceDictionary resources, Type type, Type stockType)
        {
            Style style = resources[stockType] as Style;
            if (style != null) resources[type] = new Style(type, style);
        }

        private static object Show(DependencyObject element, object value)
        {
            string text = value as string;
            State state = States.GetOrCreateValue(element);
            state.Source = text;
            return text == null || state.Raw ? value : L.Text(text);
        }

        private static DependencyProperty PropertyOf(Type type)
        {
            // Derived windows find the property their LocalizedWindow base registered.
            for (; type != null; type = type.BaseType)
            {
                DependencyProperty property;
                if (Properties.TryGetValue(type, out property)) return property;
            }
            return null;
        }

        private static List<T> Live<T>(List<WeakReference<T>> references) where T : class
        {
            var live = new List<T>();
            foreach (WeakReference<T> reference in references)
            {
                T target;
                if (reference.TryGetTarget(out target)) live.Add(target);
            }
            return live;
        }
    }
}
