/*
 * Lists connected devices and installs packages by running command-line tools from one tool folder
 * through an IJobRunner. Listing makes one run to get ids, then three more runs per id for name,
 * OS version and product type, awaited one after another; output that does not match is replaced
 * by fallback entries, and the device is kept. Installing retries once with a different argument
 * unless the first run succeeded or was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Search;
using App.Text;
using Updater;

namespace App.Vault;
public sealed class DeviceClient : IDeviceClient {
    private IJobRunner jobRunner;
    private string toolDirectory;

    public DeviceClient(IJobRunner jobRunner, string toolDirectory) {
        this.jobRunner = jobRunner;
        this.toolDirectory = toolDirectory;
    }

    private string ResolveTool(string toolName) {
        return ToolPaths.ResolvePath(this.toolDirectory, toolName);
    }

    public bool IsSupported {
        get {
            // True only when both tool files exist in the tool folder.
            return ToolPaths.FileExists(this.toolDirectory, StringTable.StringResource836()) && ToolPaths.FileExists(this.toolDirectory, StringTable.StringResource829());
        }
    }

    public async Task<List<DeviceEntry>> GetDevicesAsync(CancellationToken cancellationToken = default) {
        var devices = new List<DeviceEntry>();
        // Only on macOS does a missing tool end listing early with an empty list; on other
        // platforms the runs go ahead.
        if (!this.IsSupported && Platform.IsMacOS()) {
            return devices;
        }
        CommandResult listResult = await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource829()), [StringTable.StringResource830()], null, cancellationToken);
        foreach (string line in listResult.Output.Split('\n')) {
            string id = line.Trim();
            // Lines that do not match the id pattern, such as blank ones, add no device.
            if (!Regex.IsMatch(id, StringTable.StringEntry363())) { continue; }

            // Each id costs three more runs, so two ids mean seven runs in all.
            CommandResult nameResult = await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource829()), [id], null, cancellationToken);
            string name = nameResult.Output.Trim();
            if (name.Length == 0) { name = StringTable.UnnamedDevice(); }

            CommandResult versionResult = await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource922()), [StringTable.StringResource923(), id, StringTable.StringResource924(), StringTable.StringResource925()], null, cancellationToken);
            string version = versionResult.Output.Trim();
            // OsVersion ends up as either output matching the pattern or the fallback entry;
            // ProductType below follows the same rule.
            if (!Regex.IsMatch(version, StringTable.StringResource926())) { version = StringTable.StringEntry364(); }

            CommandResult productResult = await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource922()), [StringTable.StringResource923(), id, StringTable.StringResource924(), StringTable.StringResource927()], null, cancellationToken);
            string productType = productResult.Output.Trim();
            if (!Regex.IsMatch(productType, StringTable.StringResource928())) { productType = StringTable.UnknownProductType(); }

            // Argument order maps id to Udid, name to Name, product type to ProductType, its normalized
            // name to Model and version to OsVersion.
            devices.Add(new DeviceEntry(id, name, productType, ProductNames.GetModelName(productType), version));
        }
        return devices;
    }

    public async Task<CommandResult> InstallAppAsync(DeviceEntry device, string ipaPath, Action<string> onLine = null, CancellationToken cancellationToken = default) {
        CommandResult result = await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource836()), [StringTable.StringResource855(), device.Udid, StringTable.StringResource748(), ipaPath], onLine, cancellationToken);
        // Returning on cancellation keeps a cancelled install from starting the second attempt.
        if (result.IsSuccess() || result.IsCancelled()) {
            return result;
        }
        // Only the third argument differs, the same onLine is passed to both runs, and this result
        // is returned whatever it holds.
        return await this.jobRunner.RunScript(this.ResolveTool(StringTable.StringResource836()), [StringTable.StringResource855(), device.Udid, StringTable.StringResource929(), ipaPath], onLine, cancellationToken);
    }
}
