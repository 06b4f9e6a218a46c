/*
 * Declares a set of style names as enum members with no explicit values, so each member's
 * underlying int is its zero-based position in this list.
 */
namespace mScope.Process.Excel
{
    /// <summary>
    /// Стили
    /// </summary>
    public enum StyleNames
    {
        /// <summary>
        /// HeaderStyle is 0 and each later member is one more, so inserting, removing or reordering
        /// members shifts the number of every member after it.
        /// </summary>
        HeaderStyle,
        CustomBorderStyle,
        RedStyle,
        YellowStyle,
        LightSkyBlueStyle,
        WhiteStyle,
        GreenStyle,
        PercentRedStyle,
        PercentWhiteStyle,
        /// <summary>
        /// These four names begin "Сentesimal" with a Cyrillic letter, so the same name typed with
        /// a Latin C is a different identifier and will not match.
        /// </summary>
        PercentСentesimalRedStyle,
        PercentСentesimalWhiteStyle,
        PercentСentesimalYellowStyle,
        PercentСentesimalGreenStyle,
        Color189_215_238Style,
        Color198_224_180Style,
        Color255_242_204Style,
        RateWhiteStyle,
        RateYellowStyle,
        RateGreenStyle,
        RateRedStyle,
        PVIIfExistWhiteStyle,
        PVIIfExistYellowStyle,
        PVIIfExistGreenStyle,
        ResidualIfExistWithColorWhiteStyleDollar,
        ResidualIfExistWithColorYellowStyleDollar,
        ResidualIfExistWithColorGreenStyleDollar,
        ResidualIfExistWithColorWhiteStylePercent,
        ResidualIfExistWithColorYellowStylePercent,
        ResidualIfExistWithColorGreenStylePercent,
        ResidualNotRoundToIfExistWithColorWhiteStylePercent,
        ResidualNotRoundToIfExistWithColorYellowStylePercent,
        ResidualNotRoundToIfExistWithColorGreenStylePercent,
        TextAlignmentCenterWhiteStyle,
        TextAlignmentCenterYellowStyle,
        TextAlignmentCenterGreenStyle,
        DollarRedStyle,
        DollarWhiteStyle,
        Color251_110_107Style,
        GradientStyle100_179_21,
        /// <summary>
        /// The trailing comma adds no member; this last entry is 39, giving 40 members.
        /// </summary>
        GradientStyle251_110_107,
    }
}
