/*
 * Checks the business profile store on disk. Each test gets its own data folder from AppDataFolder
 * and drives a BusinessProfileService against it, often reading back through a second instance.
 * The tests cover the profile round trip, a corrupt profile file, copied assets, and the preferred
 * template id, which is stored apart from the profile.
 */
using System.Text.Json;
using Quotation_Generator.Models;
using Quotation_Generator.Services;
using Xunit;

namespace QuotationGenerator.Tests;

public class BusinessProfileServiceTests
{
    [Fact]
    public void SavedProfileLoadsBackAndDeleteRemovesIt()
    {
        using var folder = new AppDataFolder();
        var service = new BusinessProfileService();
        // Before any save, Exists is false and Load returns an empty profile instead of throwing.
        Assert.False(service.Exists());
        Assert.Equal(string.Empty, service.Load().BusinessName);

        service.Save(new BusinessProfile
        {
            BusinessName = "Sharma Electricals",
            BusinessAddress = "12 MG Road\nBengaluru",
            QuotationNumberPrefix = "QT-",
            WatermarkText = "DRAFT"
        });

        // A fresh service instance reads the saved file, so nothing asserted below can come from
        // the first instance's memory.
        var loaded = new BusinessProfileService().Load();
        Assert.True(service.Exists());
        Assert.Equal("Sharma Electricals", loaded.BusinessName);
        Assert.Equal("12 MG Road\nBengaluru", loaded.BusinessAddress);
        Assert.Equal("QT-", loaded.QuotationNumberPrefix);
        Assert.Equal("DRAFT", loaded.WatermarkText);
        // LogoPath was never set, so it loads back as an empty string, not null.
        Assert.Equal(string.Empty, loaded.LogoPath);

        service.Delete();
        Assert.False(service.Exists());
        Assert.Equal(string.Empty, service.Load().BusinessName);
    }

    [Fact]
    public void MalformedProfileFileThrowsOnLoad()
    {
        using var folder = new AppDataFolder();
        var profileFolder = Path.Combine(folder.AppFolder, "BusinessProfile");
        Directory.CreateDirectory(profileFolder);
        // This is where the service looks for the profile; the truncated JSON makes Load throw
        // JsonException or a subtype, which ThrowsAny accepts.
        File.WriteAllText(Path.Combine(profileFolder, "business-profile.json"), "{ not json");

        Assert.ThrowsAny<JsonException>(() => new BusinessProfileService().Load());
    }

    [Fact]
    public void AssetsAreCopiedUnderTheProfileAndReadOnlyFromThere()
    {
        using var folder = new AppDataFolder();
        var service = new BusinessProfileService();
        var png = Path.Combine(folder.Root, "Logo.PNG");
        var jpg = Path.Combine(folder.Root, "logo.jpg");
        File.WriteAllBytes(png, new byte[] { 1, 2, 3 });
        File.WriteAllBytes(jpg, new byte[] { 4, 5 });

        var pngPath = service.SaveOptionalAsset(png, "logo");
        // The returned path is relative to the profile folder and built from the asset name plus
        // the source extension in lower case, so Logo.PNG becomes Assets/logo.png.
        Assert.Equal(Path.Combine("Assets", "logo.png"), pngPath);
        Assert.Equal(new byte[] { 1, 2, 3 }, service.ReadAssetBytes(pngPath));

        // The same asset under another extension replaces the earlier file.
        var jpgPath = service.SaveOptionalAsset(jpg, "logo");
        Assert.Equal(new byte[] { 4, 5 }, service.ReadAssetBytes(jpgPath));
        Assert.Null(service.ReadAssetBytes(pngPath));

        // A path that leaves the profile folder, an unset path or an unsupported type reads as null.
        File.WriteAllBytes(Path.Combine(folder.AppFolder, "outside.png"), new byte[] { 9 });
        // This resolves to the outside.png written just above, so the null comes from the path
        // leaving the profile folder, not from a missing file.
        Assert.Null(service.ReadAssetBytes(Path.Combine("..", "outside.png")));
        Assert.Null(service.ReadAssetBytes(string.Empty));
        Assert.Null(service.ReadAssetBytes(Path.Combine("Assets", "logo.txt")));

        var text = Path.Combine(folder.Root, "notes.txt");
        File.WriteAllText(text, "x");
        // An unsupported file type fails with InvalidOperationException, while a source file that
        // does not exist gives FileNotFoundException.
        Assert.Throws<InvalidOperationException>(() => service.SaveOptionalAsset(text, "stamp"));
        Assert.Throws<FileNotFoundException>(() => service.SaveOptionalAsset(Path.Combine(folder.Root, "missing.png"), "stamp"));
    }

    [Fact]
    public void PreferredTemplateIsKeptApartFromTheProfile()
    {
        using var folder = new AppDataFolder();
        var service = new BusinessProfileService();
        Assert.Null(service.LoadPreferredTemplateId());

        service.SavePreferredTemplateId("banner");
        service.Save(new BusinessProfile { BusinessName = "A" });
        // Delete runs after the template id is saved, yet a new instance still loads the id.
        service.Delete();

        Assert.Equal("banner", new BusinessProfileService().LoadPreferredTemplateId());
    }
}
