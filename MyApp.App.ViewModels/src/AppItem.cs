/*
 * Wraps a catalog app record as a bindable list row. It forwards the record's text fields, parses
 * its purchase date, and supplies a letter-and-colour avatar from the name for use when there is
 * no icon. IsSelected, HasLocalIpa and Icon are observable, and setting Icon also raises a change
 * for NoIcon.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MyApp.Core.Catalog;
using System.Globalization;

namespace MyApp.App.ViewModels;

public sealed partial class AppItem : ObservableObject, ISelectable
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _hasLocalIpa;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoIcon))]
    private object? _icon;

    public AppItem(CatalogApp app) => App = app;

    public CatalogApp App { get; }

    public string Name => App.Name;

    public string Id => App.Id;

    public string PurchaseDate => App.PurchaseDate;

    public string AppleId => App.AppleId;

    public string AppStoreId => App.AppStoreId;

    /// <summary>
    /// Accepts day.month.year with or without leading zeros; any other text, including empty, gives
    /// null.
    /// </summary>
    public DateTime? Date => DateTime.TryParseExact(App.PurchaseDate, ["d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // True when there is no icon; the view then shows a letter avatar.
    public bool NoIcon => Icon is null;

    public string PlaceholderLetter => IconPlaceholder.Letter(Name);

    public string PlaceholderColor => IconPlaceholder.Color(Name);
}
