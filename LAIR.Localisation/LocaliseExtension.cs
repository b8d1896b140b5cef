/*
 * A XAML markup extension that turns a resource key into a one-way binding on the shared Localiser
 * indexer, so displayed text refreshes whenever the Localiser announces a language change.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace LAIR.Localisation;
    public class LocaliseExtension : MarkupExtension
    {
        public LocaliseExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public string Context { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            string formattedKey = Key;
            if (!string.IsNullOrEmpty(Context))
            {
                // With Context "Menu" and Key "Open" the indexer is asked for "Menu/Open"; a null
                // or empty Context leaves the key as given.
                formattedKey = Context + "/" + Key;
            }

            return new ReflectionBindingExtension($"[{formattedKey}]") {
                Mode = BindingMode.OneWay,
                Source = Localiser.Instance
            }.ProvideValue(serviceProvider);
        }
    }
