using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeVo.Models;
using Microsoft.Win32;

namespace ValdeVo.Services;

/// <summary>
/// Tarayıcı sekmesindeki "Açık Sunumlar" listesinin PowerPoint entegrasyonu: slayt küçük önizlemesini STA thread'de PowerPoint'in kendi
/// Slide.Export'u ile geçici bir PNG dosyası olarak üretir; GetRecentFiles ise PowerPoint'in HKCU\Software\Microsoft\Office\{sürüm} altındaki
/// "File MRU" kayıt defterinden diskte bulunan dosyaları okuyup en yeni 20 tanesini döndürür.
/// </summary>
public partial class PptComService : IPptComService
{
    /// <summary>
    /// Task.Run moves the wait for the STA call off the caller's thread, so an awaiting UI thread
    /// is not blocked.
    /// </summary>
    public Task<string?> GetSlideThumbnailAsync(string presentationPath, int slideIndex)
        => Task.Run(() => RunOnSta(() =>
        {
            dynamic app = GetOrCreateInstance();
            dynamic? existing = FindOpenPresentation(app, presentationPath);
            // Only a presentation opened by this call is closed in finally; one the user already
            // had open is left as it was.
            bool opened = existing is null;
            dynamic? pres = existing ?? OpenOwned(app, presentationPath, MsoTrue, MsoFalse, MsoFalse);

            try
            {
                // The GUID gives every export a new file, so repeated requests for the same slide
                // never overwrite a PNG someone may still be reading. Nothing here deletes it.
                var path = Path.Combine(Path.GetTempPath(), $"valdevo_thumb_{Path.GetFileNameWithoutExtension(presentationPath)}_{slideIndex}_{Guid.NewGuid():N}.png");
                // slideIndex goes straight to PowerPoint's 1-based Slides collection. An
                // out-of-range index throws and ends up as null.
                pres.Slides[slideIndex].Export(path, "PNG", 960, 540);
                return path;
            }
            catch
            {
                // Any failure yields null instead of an exception, so a missing thumbnail never
                // breaks the list.
                return null;
            }
            finally
            {
                if (opened)
                    SafeClose(pres);
            }
        }, nameof(GetSlideThumbnailAsync)));

    public IReadOnlyList<RecentPptxFile> GetRecentFiles()
    {
        var found = new List<RecentPptxFile>();
        try
        {
            using var office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office");
            if (office is null)
                return found;

            foreach (var versionKey in office.GetSubKeyNames())
            {
                // Only numeric subkeys such as "16.0" are treated as Office versions.
                // InvariantCulture keeps the parse independent of the user's decimal separator.
                if (!float.TryParse(versionKey, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    continue;
                using var mru = office.OpenSubKey($@"{versionKey}\PowerPoint\File MRU");
                if (mru is null)
                    continue;

                foreach (var name in mru.GetValueNames())
                {
                    if (mru.GetValue(name) is not string raw)
                        continue;
                    var p = ExtractPath(raw);
                    // MRU entries whose file has been moved or deleted are dropped.
                    if (string.IsNullOrEmpty(p) || !File.Exists(p))
                        continue;
                    var fi = new FileInfo(p);
                    found.Add(new RecentPptxFile(fi.Name, fi.FullName, fi.LastWriteTime, fi.Length));
                }
            }
        }
        catch
        {
            // Kayıt okunamazsa öneri listesi sessizce o ana kadar bulunanlarla kalır (opsiyonel tarayıcı bölümü).
        }
        // One file can appear under several Office versions, so duplicates are merged by path,
        // ignoring case. The result is ordered by last write time, not by MRU position.
        return found
            .GroupBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(f => f.ModifiedAt)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// File MRU değeri tipik olarak "[F00000000][T01DBE8FCA3A7E380]*C:\path\dosya.pptx" biçimindedir — son '*' karakterinden sonraki kısım yolun kendisidir;
    /// hiç '*' yoksa değer olduğu gibi döndürülür.
    /// </summary>
    private static string ExtractPath(string raw)
    {
        var star = raw.LastIndexOf('*');
        return star < 0 ? raw : raw[(star + 1)..];
    }
}
