/*
 * Checks the Localiser singleton: switching language sets the UI culture and notifies bindings,
 * lookups fall back for keys it lacks, and the Localise markup extension fills text in a headless
 * window.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LAIR.Localisation;
using Xunit;

namespace LAIR.Tests.Localisation;

public class LocaliserTests
{
    [Fact]
    public void LooksUpAndChangesLanguage()
    {
        var changed = new List<string?>();
        int languageChanges = 0;
        Localiser.Instance.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        Localiser.OnLanguageChanged += () => languageChanges++;

        Localiser.Instance.ChangeLanguage("German");

        Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
        // "Item[]" is the property name that refreshes bindings to the indexer.
        Assert.Contains("Item[]", changed);
        Assert.Equal(1, languageChanges);
        Assert.Equal("End User Licence Agreement", Localiser.Instance["AboutEULA"]);
        // A key with no entry comes back as "Localise:" followed by the key.
        Assert.Equal("Localise:NoSuchKey", Localiser.Instance["NoSuchKey"]);

        Localiser.Instance.ChangeLanguage("Klingon");
        // An unknown language falls back to English.
        Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
    }

    [AvaloniaFact]
    public void LocaliseMarkupShowsTheText()
    {
        var view = new LocaliseView();
        var window = new Window { Content = view };
        window.Show();

        Assert.Equal("Post EQ", view.FindControl<TextBlock>("Plain")!.Text);
        // A key given with a context and without an entry shows the fallback text.
        Assert.Equal("Localise:Boost/Warning", view.FindControl<TextBlock>("WithContext")!.Text);
    }
}
