using System.Linq;

namespace BrineTix.Core
{
    /// <summary>
    /// Выбор частоты кадров: на мобильном — 30/60 (и 120 на экранах от 119 Гц),
    /// на desktop — 30/60/120/144/безлимит. Сохранённое значение
    /// может устареть — тогда берётся запасное.
    /// </summary>
    public static class FrameRateChoice
    {
        public const int Default = 60;
        /// <summary>Частота по умолчанию для устройств без мощного GPU.</summary>
        public const int MidRangeDefault = 30;
        public const int Unlimited = 0;

        /// <summary>
        /// Unlimited is 0, which Target turns into -1.
        /// </summary>
        public static readonly int[] DesktopOptions = { 30, 60, 120, 144, Unlimited };

        /// <summary>Профиль по устройству: только мощный GPU получает 60 по умолчанию,
        /// остальные стартуют с 30.</summary>
        public static int DefaultFor(bool strongGpu)
        {
            return strongGpu ? Default : MidRangeDefault;
        }

        public static int[] Options(float maxRefreshHz)
        {
            // The threshold is 119 rather than 120, so a display reporting 119.88 Hz still gets
            // the 120 option.
            return maxRefreshHz >= 119f
                ? new[] { MidRangeDefault, Default, 120 }
                : new[] { MidRangeDefault, Default };
        }

        /// <summary>
        /// The fallback is returned without being checked against Options.
        /// </summary>
        public static int Valid(int stored, float maxRefreshHz, int fallback = 60)
        {
            return Options(maxRefreshHz).Contains(stored) ? stored : fallback;
        }

        public static int ValidDesktop(int stored, int fallback = 60)
        {
            return DesktopOptions.Contains(stored) ? stored : fallback;
        }

        /// <summary>Целевая частота: безлимит даёт -1.</summary>
        public static int Target(int choice)
        {
            // 0 never leaves here as a target. Any other value passes unchanged.
            return choice == Unlimited ? -1 : choice;
        }
    }

    /// <summary>
    /// Доступные разрешения для экрана: режимы не меньше 1280×720 и текущее разрешение.
    /// </summary>
    public static class ResolutionChoice
    {
        public const int MinWidth = 1280;
        public const int MinHeight = 720;

        public static (int w, int h)[] Options(
            (int w, int h)[] modes, (int w, int h) current)
        {
            // Null modes count as empty. The current resolution is added even when it is below
            // 1280×720, and Distinct drops it when it is already listed.
            var candidates = (modes ?? new (int w, int h)[0])
                .Where(m => m.w >= MinWidth && m.h >= MinHeight)
                .ToList();
            if (current.w > 0 && current.h > 0)
                candidates.Add(current);
            // Ordered by pixel area, then by width. The area is computed as long, so large modes
            // can't overflow int. Example: 1920×1080 comes before 2560×1080.
            return candidates
                .Distinct()
                .OrderBy(m => (long)m.w * m.h)
                .ThenBy(m => m.w)
                .ToArray();
        }

        public static (int w, int h) Valid((int w, int h) stored, (int w, int h)[] options, (int w, int h) native)
        {
            // A stored size that is not in the list falls back to native, which is not itself
            // checked against the list.
            return options != null && options.Contains(stored) ? stored : native;
        }

        /// <summary>Размер окна: меньшее рабочего стола остаётся, иначе берётся
        /// крупнейший пресет меньше рабочего стола, а без таких — прежний размер.</summary>
        public static (int w, int h) Windowed(
            (int w, int h) size, (int w, int h)[] options, (int w, int h) desktop)
        {
            // The size must be strictly smaller than the desktop in both dimensions.
            if (size.w < desktop.w && size.h < desktop.h)
                return size;
            var smaller = (options ?? new (int w, int h)[0])
                .Where(m => m.w < desktop.w && m.h < desktop.h)
                .ToArray();
            if (smaller.Length == 0)
                return size;
            // The last entry is the largest only if options are ascending, as Options returns
            // them. Example: a 1920×1080 desktop with 1280×720, 1600×900 and 1920×1080 gives
            // 1600×900.
            return smaller[smaller.Length - 1];
        }

        public static string Caption((int w, int h) size)
        {
            return size.w + "×" + size.h;
        }
    }

    /// <summary>
    /// Классификация GPU по имени и объёму видеопамяти.
    /// </summary>
    public static class GpuClass
    {
        /// <summary>Минимум видеопамяти (МБ) для дискретного desktop-GPU.</summary>
        public const int DesktopUltraMemoryMb = 3000;

        /// <summary>
        /// Мощный мобильный GPU: Immortalis, Adreno 740+, Mali-G715+, Apple M и Apple A16+.
        /// Неопределённый GPU считается слабым.
        /// </summary>
        public static bool Strong(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            // Matches in this method are case-sensitive, unlike those in DesktopDiscrete.
            if (name.Contains("Immortalis"))
                return true;
            // Exactly three digits are read after "Adreno", so "Adreno 750" passes and "Adreno
            // 650" does not.
            var adreno = System.Text.RegularExpressions.Regex.Match(name, "Adreno\\D*(\\d{3})");
            if (adreno.Success)
                return int.Parse(adreno.Groups[1].Value) >= 740;
            var mali = System.Text.RegularExpressions.Regex.Match(name, "Mali-G(\\d+)");
            // Two-digit Mali numbers fail the length check before the number is compared.
            if (mali.Success)
                return mali.Groups[1].Value.Length >= 3 && int.Parse(mali.Groups[1].Value) >= 715;
            // This is checked before the A-series pattern. Any "Apple M" followed by a digit
            // passes.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, "Apple M\\d"))
                return true;
            var apple = System.Text.RegularExpressions.Regex.Match(name, "Apple A(\\d+)");
            return apple.Success && int.Parse(apple.Groups[1].Value) >= 16;
        }

        /// <summary>
        /// Дискретный desktop-GPU: не меньше DesktopUltraMemoryMb видеопамяти, не программный
        /// и не виртуальный адаптер; Intel — только Arc, NVIDIA — кроме MX,
        /// AMD — кроме встроенной графики Radeon.
        /// </summary>
        public static bool DesktopDiscrete(string name, int memoryMb)
        {
            // Memory is checked first, so a GPU with less than 3000 MB fails whatever its name
            // says.
            if (string.IsNullOrWhiteSpace(name) || memoryMb < DesktopUltraMemoryMb)
                return false;
            // Software and virtual adapters are rejected before any vendor check.
            if (System.Text.RegularExpressions.Regex.IsMatch(name,
                "Microsoft Basic|llvmpipe|SwiftShader|Parallels|VMware|VirtualBox",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return false;
            // Any name containing "Intel" ends here, so the NVIDIA and AMD checks are never
            // reached for it.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, "Intel",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return System.Text.RegularExpressions.Regex.IsMatch(name, "\\bArc\\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // NVIDIA names pass unless they contain MX followed by a number, e.g. "GeForce MX450".
            if (System.Text.RegularExpressions.Regex.IsMatch(name,
                "NVIDIA|GeForce|Quadro|TITAN|\\bRTX\\b|\\bGTX\\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return !System.Text.RegularExpressions.Regex.IsMatch(name, "\\bMX\\s?\\d",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (System.Text.RegularExpressions.Regex.IsMatch(name, "AMD|Radeon|ATI",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // Integrated Radeon names are excluded before the discrete pattern is tried, e.g.
                // "Radeon 780M".
                if (System.Text.RegularExpressions.Regex.IsMatch(name,
                    "Radeon\\s?(\\(TM\\)\\s?)?Graphics|Vega\\s?\\d+\\s?Graphics|Radeon\\s?\\d{3}M\\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return false;
                // Only RX, Pro, R9, Vega 56/64 and Radeon VII count. Other AMD names give false.
                return System.Text.RegularExpressions.Regex.IsMatch(name,
                    "\\bRX\\b|\\bPro\\b|\\bR9\\b|Vega\\s?(56|64)|Radeon\\s?VII",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            // Names from unknown vendors are never treated as discrete.
            return false;
        }

        /// <summary>Усиленный профиль по умолчанию получает только дискретный desktop-GPU.</summary>
        public static bool DesktopUltraDefault(string name, int memoryMb)
        {
            return DesktopDiscrete(name, memoryMb);
        }
    }
}
