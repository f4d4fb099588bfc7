/*
 * The enum values are the char codes 'G' and 'C', so their ints are 71 and 67.
 */
namespace IXVONOR.Core.Enums
{
    public enum GirisCikisTipi
    {
        Giris = 'G',
        Cikis = 'C'
    }
}
