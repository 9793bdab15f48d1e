/*
 * Lists the mode byte values; every value except None is accepted by TelnenoUtils.IsValidMode.
 */
namespace AlteRel.Telneno
{
    public enum TelnenoMode : byte
    {
        None = 0,
        NonEncrypted = 6,
        Encrypted = 22,
        Encrypted2 = 38,
        V3_NonEncrypted = 54,
        V3_Encrypted = 70,
        V3_Encrypted2 = 86,
    }
}
