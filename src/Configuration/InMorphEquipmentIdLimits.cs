/*
 * Holds the allowed length range and a display hint for the equipment code; the validator uses the
 * range in both its length check and its character pattern.
 */
namespace InMorph.Configuration
{
    /// <summary>
    /// Длина кода оборудования (appCode в EasyAnalyzerGateway), 5–128 символов.
    /// </summary>
    public static class InMorphEquipmentIdLimits
    {
        public const int MinLength = 5;
        public const int MaxLength = 128;

        public const string HintText = "(5-128 символов: A-Z, a-z, 0-9, -, _)";
    }
}
