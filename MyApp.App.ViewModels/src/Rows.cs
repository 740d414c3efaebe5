using CommunityToolkit.Mvvm.ComponentModel;
using MyApp.Core.Catalog;

namespace MyApp.App.ViewModels;

/// <summary>A row that can be ticked in a list.</summary>
public interface ISelectable
{
    bool IsSelected { get; set; }
}

/// <summary>One version of an app in the versions window; its display name loads later.</summary>
public sealed partial class VersionRow(string id) : ObservableObject, ISelectable
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _version = "…";
    public string Id { get; } = id;
}

/// <summary>A photo or video on the iPhone, with its thumbnail once loaded.</summary>
public sealed partial class MediaRow(FileEntry file) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private object? _thumb;
    public FileEntry File { get; } = file;
    public string Name => File.Name;
}

/// <summary>An offloaded app on the iPhone and the purchase it matches; a unique match starts ticked.</summary>
public sealed partial class RestoreRow(string phoneName, CatalogApp app, bool isUnique, object? icon) : ObservableObject
{
    [ObservableProperty] private bool _isSelected = isUnique;
    public string PhoneName { get; } = phoneName;
    public CatalogApp App { get; } = app;
    public bool IsUnique { get; } = isUnique;
    public object? Icon { get; } = icon;
}

/// <summary>An app installed on the iPhone.</summary>
public sealed class PhoneAppRow(AppEntry app, object? icon)
{
    public AppEntry App { get; } = app;
    public object? Icon { get; } = icon;
    public string Name => App.Name;
    public string BundleId => App.BundleId;
}

/// <summary>A connected iPhone in the install window.</summary>
public sealed partial class DeviceRow(DeviceEntry device) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public DeviceEntry Device { get; } = device;
}

/// <summary>An .ipa file in the install window.</summary>
public sealed partial class FileRow(FileInfo file) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public FileInfo File { get; } = file;
    public string Name => File.Name;
}
