global using System.Collections.ObjectModel;
global using System.ComponentModel;
global using App.DeviceFiles;
global using App.Search;
global using MyApp.Core.Services;
global using Updater;
global using MyApp.Core.IpaTool;
