/*
 * Tests for device media helpers: which names are listed and treated as video, where thumbnails
 * are looked up, how export targets are chosen, and the error raised when no device is attached. F
 * builds a file entry under a fixed DCIM folder, stamped with the current time.
 */
using App.DeviceFiles;
using App.Search;
using Xunit;

namespace MyApp.Tests;

public class MediaReaderTests
{
    static FileEntry F(string name, long size = 0) => new(name, "/DCIM/100APPLE/" + name, size, DateTime.Now, false);

    [Fact]
    public void ListsMediaAndMarksVideos()
    {
        Assert.True(F("IMG_0001.MOV").IsVideo);
        Assert.True(F("a.m4v").IsVideo);
        Assert.False(F("IMG_0001.HEIC").IsVideo);
        Assert.True(AfcMediaReader.IsListed("IMG_0001.HEIC"));
        Assert.False(AfcMediaReader.IsListed("IMG_0001.AAE"));
        Assert.False(AfcMediaReader.IsListed(".MISC"));
        // The thumbnail folder is the file's full device path placed under
        // /PhotoData/Thumbnails/V2, with the file name kept as the last part.
        Assert.Equal("/PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0001.HEIC", AfcMediaReader.ThumbnailDir("/DCIM/100APPLE/IMG_0001.HEIC"));
    }

    [Fact]
    public void ExportTargetReusesSameSizeAndAvoidsOthers()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "IMG_0001.JPG"), new byte[3]);
            // An existing file of the same size counts as the same item, and its path is reused. A
            // size mismatch gets a name that does not exist yet but keeps the .JPG extension.
            Assert.Equal(Path.Combine(dir, "IMG_0001.JPG"), AfcMediaReader.ExportTarget(dir, F("IMG_0001.JPG", 3)));
            string other = AfcMediaReader.ExportTarget(dir, F("IMG_0001.JPG", 5));
            Assert.NotEqual(Path.Combine(dir, "IMG_0001.JPG"), other);
            Assert.False(File.Exists(other));
            Assert.EndsWith(".JPG", other);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ListWithoutDeviceGivesReadableError()
    {
        // With no device available, ListAsync throws InvalidOperationException, and its message
        // names the device type so the user can read it.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new AfcMediaReader().ListAsync("0000", null, CancellationToken.None));
        Assert.Contains("iPhone", ex.Message);
    }
}
