namespace Hcc.Module.Rtty;

public static class RttyTune
{
    public const int WidthHz = 300;
    public const int DefaultShiftHz = 170;   // стандартный сдвиг 170 Гц
    public const int RttyAfMarkHz = 2125;    // AF-частота mark по умолчанию
    public const double DefaultBaud = 45.45; // стандарт любительского RTTY
    public const int AfskLowHz = 2125;       // AFSK: нижний тон пары
    public const int AfskWidthHz = 3000;

    /// <summary>
    /// Baud rates within 0.5 of 50 or 75 are kept as exactly 50 or 75; anything else, including 45,
    /// becomes 45.45.
    /// </summary>
    public static double NormBaud(double baud) =>
        Math.Abs(baud - 50) < 0.5 ? 50
        : Math.Abs(baud - 75) < 0.5 ? 75
        : DefaultBaud;
    public static int NormWidth(int hz) => hz is 250 or 300 or 500 ? hz : WidthHz;
    /// <summary>RTTY или RTTY-R.</summary>
    public static bool IsRtty(string? mode) => IsReverse(mode) || string.Equals(mode?.Trim(), "RTTY", StringComparison.OrdinalIgnoreCase);
    public static bool IsReverse(string? mode) => mode?.Trim().ToUpperInvariant() is "RTTYR" or "RTTY-R";

    /// <summary>AFSK через USB/LSB-режим.</summary>
    public static bool IsAfskMode(string? mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        return m is "USB" or "PKTUSB" or "LSB" or "PKTLSB";
    }
    public static bool IsLowerSideband(string? mode)
    {
        var m = (mode ?? "").Trim().ToUpperInvariant();
        return m is "LSB" or "PKTLSB";
    }

    /// <summary>Пара тонов AFSK: (mark, space), Гц. SSB делает отрицательную сторону AF-полосы,
    /// поэтому на LSB порядок тонов инвертируется относительно USB.</summary>
    public static (int mark, int space) AfskTones(int shiftHz, bool lowerSideband, bool reverse)
    {
        // Both tones start at AfskLowHz. Example: a shift of 170 gives 2125 and 2295 Hz.
        var low = AfskLowHz;
        var high = AfskLowHz + shiftHz;
        // Lower sideband and reverse each swap the pair, so both together give the USB order
        // again.
        return lowerSideband != reverse ? (low, high) : (high, low);
    }
    // Тон в RF относительно частоты настройки: на LSB вниз, на USB вверх.
    public static long ToneRfHz(long dialHz, int toneHz, bool lowerSideband)
        => lowerSideband ? dialHz - toneHz : dialHz + toneHz;
    /// <summary>
    /// This is the inverse of ToneRfHz for the same sideband.
    /// </summary>
    public static long DialForToneHz(long rfHz, int toneHz, bool lowerSideband)
        => lowerSideband ? rfHz + toneHz : rfHz - toneHz;

    /// <summary>Только стандартные сдвиги 170/200/425/850; всё остальное → 170.</summary>
    public static int NormShift(int hz) =>
        hz is 170 or 200 or 425 or 850 ? hz : DefaultShiftHz;

    /// <summary>Фактический центр слышимых тонов в AF: mark + Shift/2, для Reverse — mark − Shift/2.</summary>
    public static float RttyAfCenterHz(float markHz, float shiftHz, bool reverse)
        => reverse ? markHz - shiftHz / 2f : markHz + shiftHz / 2f;
}
