/*
 * Stores one business profile per Windows user as indented JSON under LocalApplicationData, with
 * its optional images in an Assets subfolder beside it. A separate template.txt one level up holds
 * the last chosen template id. Profile and asset writes go to a dot-prefixed temp file in the
 * target folder and are then moved over the target, and the temp file is deleted if that fails.
 * Reads of a missing profile return a blank one. Asset reads return null instead of throwing. The
 * constructor sets all paths before it calls MigrateLegacyProfile, because the migration reads
 * them.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Quotation_Generator.Models;

namespace Quotation_Generator.Services;

public class BusinessProfileService
{
    /// <summary>
    /// Lowercase and dot-prefixed, matching what Path.GetExtension returns, and the same five types
    /// listed in ImageFileDialogFilter.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    private readonly string _profilesDirectory;
    private readonly string _profileFilePath;
    private readonly string _assetsDirectory;
    private readonly string _templateSettingFilePath;

    public BusinessProfileService()
    {
        // LocalAppData rather than the install folder.
        var appDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuotationGenerator");

        _profilesDirectory = Path.Combine(appDataDirectory, "BusinessProfile");
        _templateSettingFilePath = Path.Combine(appDataDirectory, "template.txt");
        _profileFilePath = Path.Combine(_profilesDirectory, "business-profile.json");
        _assetsDirectory = Path.Combine(_profilesDirectory, "Assets");

        MigrateLegacyProfile();
    }

    /// <summary>
    /// Uses the file-dialog "description|patterns" format, listing the same extensions as
    /// SupportedImageExtensions.
    /// </summary>
    public static string ImageFileDialogFilter =>
        "Image Files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";

    /// <summary>
    /// Expects the leading dot: ".PNG" passes because the comparison ignores case, but "png" fails.
    /// </summary>
    public static bool IsSupportedImageExtension(string extension)
    {
        return !string.IsNullOrEmpty(extension) &&
               Array.Exists(SupportedImageExtensions,
                   supported => string.Equals(supported, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces any existing profile file as a whole, and creates the folder first so a first save
    /// works.
    /// </summary>
    public void Save(BusinessProfile profile)
    {
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));

        Directory.CreateDirectory(_profilesDirectory);

        var json = JsonSerializer.Serialize(profile, WriteOptions);

        // Write to a sibling temp file then move it over the target so a crash
        // mid-write can't leave a truncated/corrupt profile behind.
        var tempFilePath = Path.Combine(_profilesDirectory, $".business-profile-{Guid.NewGuid():N}.tmp");

        try
        {
            File.WriteAllText(tempFilePath, json, Encoding.UTF8);
            // The temp file sits in the same folder, so this is a rename, and overwrite: true lets
            // it replace the previous profile.
            File.Move(tempFilePath, _profileFilePath, overwrite: true);
        }
        catch
        {
            TryDelete(tempFilePath);
            throw;
        }
    }

    /// <summary>
    /// A missing file gives a blank profile, while malformed JSON is not caught and propagates from
    /// Deserialize.
    /// </summary>
    public BusinessProfile Load()
    {
        if (!File.Exists(_profileFilePath))
            return new BusinessProfile();

        var json = File.ReadAllText(_profileFilePath, Encoding.UTF8);

        // A null profile degrades to a blank one.
        return JsonSerializer.Deserialize<BusinessProfile>(json, ReadOptions) ?? new BusinessProfile();
    }

    public bool Exists()
    {
        return File.Exists(_profileFilePath);
    }

    /// <summary>
    /// The template the user last picked from the chooser dialog, or null when
    /// they have never picked one. A plain-text per-user setting (not part of
    /// the profile JSON).
    /// </summary>
    public string LoadPreferredTemplateId()
    {
        try
        {
            // Trim drops a trailing newline from a hand-edited file, and an empty file yields ""
            // rather than null.
            return File.Exists(_templateSettingFilePath)
                ? File.ReadAllText(_templateSettingFilePath).Trim()
                : null;
        }
        catch
        {
            // Unreadable is just "no preference".
            return null;
        }
    }

    public void SavePreferredTemplateId(string templateId)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_templateSettingFilePath));
            File.WriteAllText(_templateSettingFilePath, templateId);
        }
        catch
        {
            // Failing to remember a preference is not an error.
        }
    }

    /// <summary>
    /// Removes the profile JSON and every saved asset, but template.txt lives outside this folder,
    /// so the template preference survives.
    /// </summary>
    public void Delete()
    {
        if (Directory.Exists(_profilesDirectory))
        {
            Directory.Delete(_profilesDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Returns a path relative to the profile folder, e.g. key "logo" with "C:\pics\Brand.PNG" is
    /// stored as Assets\logo.png and returns "Assets\logo.png". ReadAssetBytes accepts that result.
    /// </summary>
    public string SaveOptionalAsset(string sourceFilePath, string assetKey)
    {
        if (string.IsNullOrWhiteSpace(sourceFilePath))
            throw new ArgumentException("An asset file must be selected.", nameof(sourceFilePath));
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("The selected asset file could not be found.", sourceFilePath);

        // Lowercasing means the stored file name always has a lowercase extension whatever the
        // source used.
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (!IsSupportedImageExtension(extension))
            throw new InvalidOperationException("Please select a PNG, JPG, JPEG, BMP or GIF image.");

        Directory.CreateDirectory(_assetsDirectory);

        // One file per key, so a later save under the same key replaces the earlier asset.
        var fileName = assetKey + extension;
        var destinationFilePath = Path.Combine(_assetsDirectory, fileName);

        // Copy to a temp file first, then atomically replace — so a failed copy
        // can never destroy an existing valid asset.
        var tempFilePath = Path.Combine(_assetsDirectory, $".{assetKey}-{Guid.NewGuid():N}.tmp{extension}");

        try
        {
            File.Copy(sourceFilePath, tempFilePath, overwrite: false);
            File.Move(tempFilePath, destinationFilePath, overwrite: true);

            // The same asset under another extension is now a dangling duplicate.
            foreach (var existingFile in Directory.GetFiles(_assetsDirectory, assetKey + ".*"))
            {
                if (!string.Equals(Path.GetFullPath(existingFile), Path.GetFullPath(destinationFilePath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(existingFile);
                }
            }
        }
        catch
        {
            TryDelete(tempFilePath);
            throw;
        }

        return Path.Combine("Assets", fileName);
    }

    /// <summary>
    /// Accepts paths with either '/' or the platform separator, such as the value SaveOptionalAsset
    /// returns.
    /// </summary>
    public byte[] ReadAssetBytes(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            !IsSupportedImageExtension(Path.GetExtension(relativePath)))
            return null;

        try
        {
            // Reject anything that resolves outside the profile directory.
            var baseFullPath = Path.GetFullPath(_profilesDirectory) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(_profilesDirectory,
                relativePath.Replace('/', Path.DirectorySeparatorChar)));

            // E.g. "Assets/../../x.png" resolves to the QuotationGenerator folder itself, which
            // fails the prefix test and returns null.
            if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(fullPath))
                return null;

            return File.ReadAllBytes(fullPath);
        }
        catch
        {
            // Any path-resolution problem/etc. degrades to "not found".
            return null;
        }
    }

    /// <summary>
    /// Copies the whole legacy folder from beside the executable, assets included. It only runs
    /// when no per-user profile exists yet and the legacy folder holds a profile JSON.
    /// </summary>
    private void MigrateLegacyProfile()
    {
        try
        {
            var legacyDirectory = Path.Combine(AppContext.BaseDirectory, "BusinessProfile");

            if (File.Exists(_profileFilePath) || !File.Exists(Path.Combine(legacyDirectory, "business-profile.json")))
                return;

            CopyDirectory(legacyDirectory, _profilesDirectory);
        }
        catch
        {
            // A failed migration must never block startup.
        }
    }

    /// <summary>
    /// Recurses into subfolders first, then copies files, and overwrites any same-named files
    /// already at the destination.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var directory in Directory.GetDirectories(sourceDirectory))
            CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));

        foreach (var file in Directory.GetFiles(sourceDirectory))
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), overwrite: true);
    }

    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch
        {
            // Best effort — a stale temp file is harmless.
        }
    }
}
