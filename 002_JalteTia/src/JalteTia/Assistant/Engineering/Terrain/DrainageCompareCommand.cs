/*
 * Runs a before/after drainage comparison for one terrain surface, using the same rain for both
 * runs. RunAsync(EditorSession) picks a surface and a study and stops unless the surface has pipe
 * or channel routes. It then asks for rain, duration, infiltration and follow-up hours, clamps
 * them, and passes them to the static RunAsync, which simulates up to 40 pools in the background.
 * Only when that returns a comparison are the settings saved and the "after" surface ensured, in
 * one transaction. Lines and Empty then turn the result into console text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// WHAT-IF burada koşar: aynı çukurlar/hendekler, aynı yağış — önce ve sonra. Analiz ya da
/// model hiçbir şeyi değiştirmez; yalnız okur. İkisi de aynı şiddet ve süreyle yağdırılır,
/// böylece iki hesap arasında bir tek büyüklük oynar — çıkan fark da onu ölçer, yağışın
/// kendisi değil.
/// </summary>
public sealed class DrainageCompareCommand : EditorCommand
{
    public override string Name => "drenajkarsilastir";
    /// <summary>
    /// Aliases returns this same value, so the command answers to its fixed Name and to the
    /// language-dependent local name.
    /// </summary>
    public override string LocalName => EN.HasTranslation ? "drainagecompare" : "suyKarsilastir";
    public override IReadOnlyList<string> Aliases => new[] { LocalName };

    public override string Description =>
        EN.HasTranslation ? "Same study before/after: what each ditch and water shed saves"
                          : "Aynı çalışma önce/sonra: hendeklerin ve su kesenlerin gerçekten kurttardığı su";

    /// <summary>
    /// Yüzey + çalışma + parametreler, sonra arka planda koşan karşılaştırma ve tablo.
    /// Karşılaştırma çıkarsa ayarlar kaydedilir ve "sonra" yüzeyi hazırlanır.
    /// </summary>
    public override async Task RunAsync(EditorSession s)
    {
        var surface = await DrainagePick.SurfaceAsync(s);
        if (surface == null)
            return;
        // When no study value comes back, the method ends without printing anything.
        var model = await DrainagePick.StudyAsync(s, surface);
        if (model.HasValue)
        {
            var (_, study) = model.Value;
            // Bir boru ya da kanal çizgisi TUTULMAMIŞSA hesap onlarsız koşar ve yine de bir
            // sayı basardı — yanlış sayı, hiç sayı değil.
            if (TerrainDrainage.Routes(s.Document, surface.Name).Count == 0)
            {
                s.WriteLine(EN.HasTranslation
                    ? "This surface has no pipe or channel line. Declare it first:  command:drenajyolu"
                    : "Bu yüzeyin boru ya da kanal çizgisi yok. Önce onu tanıt:  tüketen:drenajyolu");
                return;
            }
            // Sorulan sayılar hesaptan sonra kaydedilir; sonra bakılan şey kimsenin bilmediği
            // bir sayıya göre çıkmasın.
            var settings = TerrainDrainage.Settings(s.Document, surface.Name);
            // The stored settings serve as the defaults shown in the four prompts; duration is
            // stored in seconds and shown in minutes.
            var values = (rain: settings.Rain.RainMm,
                          minutes: settings.Rain.DurationSeconds / 60d,
                          infiltration: settings.Rain.InfiltrationMmPerHour,
                          after: settings.AfterHours);
            // Each prompt ends the whole command as soon as one returns no number, so nothing is
            // simulated or saved.
            if (await DrainagePick.NumberAsync(s, EN.HasTranslation ? "Rain (mm)" : "Yağış (mm)", values.rain) is not { } rain) return;
            if (await DrainagePick.NumberAsync(s, EN.HasTranslation ? "Duration (min)" : "Süre (dk)", values.minutes) is not { } minutes) return;
            if (await DrainagePick.NumberAsync(s, EN.HasTranslation ? "Infiltration (mm/h)" : "Süzülme (mm/h)", values.infiltration) is not { } infiltration) return;
            if (await DrainagePick.NumberAsync(s, EN.HasTranslation ? "Inspect what's left (h)" : "Geri kalanı (sa)", settings.AfterHours) is not { } after) return;
            // The clamps keep input in range, for example 0 mm rain becomes 1 mm, 120 minutes
            // becomes 7200 s, and 100 h of follow-up becomes 72 h.
            settings = settings with
            {
                Rain = settings.Rain with { RainMm = Math.Clamp(rain, 1, 2000), DurationSeconds = Math.Clamp(minutes, 1, 10000) * 60d, InfiltrationMmPerHour = Math.Clamp(infiltration, 0, 1000) },
                AfterHours = Math.Clamp(after, 0, 72)
            };
            // A null result means there were no pools to compare, and that case has already
            // printed its own message.
            var c = await RunAsync(s, surface, study, settings);
            if (c != null)
            {
                // Saving the settings and creating the after surface share one transaction, so
                // both happen or neither does, and only after a successful run.
                using (var tx = s.StartTransaction(EN.HasTranslation ? "Drainage settings" : "Drenaj ayarları"))
                {
                    TerrainDrainage.SaveSettings(s, tx, surface, settings);
                    // The surface is fetched again by name rather than reusing the earlier object.
                    TerrainDrainage.EnsureAfter(s, tx, TerrainSurfaces.Find(s.Document, surface.Name));
                    tx.Commit();
                }
                foreach (var l in Lines(study, c))
                    s.WriteLine(l);
                // This sums the Excavation of every declared route on the surface to give the
                // printed volume in cubic metres.
                var saved = TerrainDrainage.Routes(s.Document, surface.Name).Sum(d => d.Data.Excavation);
                s.WriteLine(EN.HasTranslation
                    ? $"Declared pipes/channels drain ~{TerrainDrainage.FormatNumber(saved, 1)} m³ that stay in the ground. This compare shows the pool before and after: {surface.Name} → {TerrainDrainage.AfterName(surface.Name)}"
                    : $"Bildirilen boru ve kanallar toprakta kalacak ~{TerrainDrainage.FormatNumber(saved, 1)} m³ yorgunu bile su boşaltıyor. Bu kıyaslama havuzu önce / sonra olarak gösterir: {surface.Name} → {TerrainDrainage.AfterName(surface.Name)}");
                s.WriteLine(EN.HasTranslation
                    ? "The 'after' is a working surface; the model is untouched."
                    : "'Sonra', üzerinde çalışmak için bir yüzey; modelin kendisine dokunulmadı.");
            }
        }
    }

    /// <summary>
    /// Karşılaştırmayı arka planda koşar: önce/sonra AYNI yağmurla, değişen tek şey hendekler.
    /// Karşılaştırılacak çukur yoksa null döner.
    /// </summary>
    public static async Task<DrainageComparison?> RunAsync(EditorSession s, TerrainSurface surface,
                                                           DrainageStudy study, TerrainDrainageSettings settings)
    {
        // Both runs use the same rain settings; the DitchCarver built from the surface's ditches
        // is the only input added for the comparison.
        var ditches = TerrainDrainage.Ditches(s.Document, surface.Name);
        // Only pools from the study's Shown list are compared, capped at the first 40 in that
        // list's order.
        var targets = study.Shown.Where(i => i.Class == AccumulationClass.Pool)
                                 .Select(i => i.Id).Take(40).ToList();
        if (targets.Count == 0)
        {
            s.WriteLine(EN.HasTranslation
                ? "No pools to compare — drainage is saving nothing here"
                : "Karşılaştırılacak bir çukur yok — buradaki drenaj zaten hiçbir şeyi kurtarmıyor");
            return null;
        }
        // AfterHours is converted to seconds, so 6 h becomes 21600 s. The run gets the worker's
        // cancellation token so it can be stopped.
        return await s.WorkAsync(EN.HasTranslation ? "Comparing before/after" : "Önce/sonra karşılaştırılıyor",
                                 w => DrainageComparison.Run(study, new DitchCarver(ditches), settings.Rain, targets,
                                                             settings.AfterHours * 3600, w.Token,
                                                             1.5e9, null, false, null, false),
                                 true);
    }

    /// <summary>
    /// Bir çukurun boşalma anını okunur yazar; hiç boşalmadıysa izlenen süreyi verir.
    /// </summary>
    public static string Empty(double? seconds, double simulatedAfter)
    {
        // A null time means the pool never emptied within the watched span, for example 7200 s
        // prints as "no (> 2 h)".
        if (seconds is not { } emptiedAt)
            return EN.HasTranslation ? $"no (> {simulatedAfter / 3600:0.#} h)" : $"hayır (> {simulatedAfter / 3600:0.#} sa)";
        // Anything under a minute is reported as immediate rather than as "0 min".
        if (emptiedAt < 60)
            return EN.HasTranslation ? "at once" : "hemen";
        // Below an hour the time is shown in whole minutes (90 s prints as "after 2 min");
        // otherwise it is shown in hours with one decimal (5400 s prints as "after 1.5 h").
        return emptiedAt < 3600 ? (EN.HasTranslation ? $"after {emptiedAt / 60:0} min" : $"{emptiedAt / 60:0} dk sonra")
                                : (EN.HasTranslation ? $"after {emptiedAt / 3600:0.#} h" : $"{emptiedAt / 3600:0.#} sa sonra");
    }

    /// <summary>
    /// Karşılaştırmanın tablosu: yağış satırı, her çukur için önce/sonra, en sonda hücre ve
    /// su dengesi hatası.
    /// </summary>
    public static IEnumerable<string> Lines(DrainageStudy study, DrainageComparison c)
    {
        // This is the time simulated after the rain stops. For example, 23400 s simulated minus
        // 1800 s of rain leaves 21600 s, which prints as 6 h and is also the limit Empty reports
        // for pools that never drain.
        double elapsed = c.Simulated - c.Settings.DurationSeconds;
        // The infiltration clause appears only when the rate is above zero.
        yield return EN.HasTranslation
            ? $"  land   {TerrainDrainage.FormatNumber(c.Settings.RainMm, 0)} mm in {TerrainDrainage.FormatNumber(c.Settings.DurationSeconds / 60d, 0)} min{(c.Settings.InfiltrationMmPerHour > 0 ? $", {TerrainDrainage.FormatNumber(c.Settings.InfiltrationMmPerHour, 1)} mm/h soaks into the ground" : "")}, then the pool drains for another {TerrainDrainage.FormatNumber(elapsed / 3600, 1)} h"
            : $"  Yağış   {TerrainDrainage.FormatNumber(c.Settings.RainMm, 0)} mm / {TerrainDrainage.FormatNumber(c.Settings.DurationSeconds / 60d, 0)} dk{(c.Settings.InfiltrationMmPerHour > 0 ? $" — {TerrainDrainage.FormatNumber(c.Settings.InfiltrationMmPerHour, 1)} mm/h toprağa süzülür" : "")}, sonra çukur bir {TerrainDrainage.FormatNumber(elapsed / 3600, 1)} sa daha boşalır";
        foreach (var it in c.Items)
        {
            // The study lookup may find nothing; then no ditch marker is printed for that pool.
            var ai = study.Find(it.Id);
            yield return $"     #{it.Id}{(ai?.Drain == true ? EN.HasTranslation ? " — HAS A DITCH" : " — HENDEKLİ" : "")}  before {TerrainWaterDrawing.Volume(it.VolumeBefore)}/{TerrainWaterDrawing.Volume(it.VolumeAfter)}  —  after {TerrainWaterDrawing.Area(it.AreaBefore)}/{TerrainWaterDrawing.Area(it.AreaAfter)}  —  depth {TerrainDrainage.FormatNumber(it.DepthBefore, 2)}/{TerrainDrainage.FormatNumber(it.DepthAfter, 2)}  —  empty {Empty(it.EmptyBefore, elapsed)}/{Empty(it.EmptyAfter, elapsed)}";
        }
        // The closing line shows the grid cell size and the water-balance error of the before and
        // after runs, side by side.
        yield return $"  (cell {TerrainDrainage.FormatNumber(c.Cell, 2)} m  —  balance error {c.Before.Error:0}/{c.After.Error:0})";
    }
}
