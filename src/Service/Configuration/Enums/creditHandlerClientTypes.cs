/*
 * Lists the client names CREDITHANDLER_CLIENT can hold; the example program sets that setting to
 * the text Heartland, one of these names.
 */
namespace Service.Configuration.Enums
{
    /// <summary>
    /// The values of CREDITHANDLER_CLIENT.
    /// </summary>
    public enum creditHandlerClientTypes
    {
        SE3000Device,
        GenericTerminal,
        USAT,
        Heartland,
        CastlesPay,
        OneCard,
        Demo,
        Nayax,
        VeCashCard,
        MoreHeartland,
        OperaHeartland,
        VolanteHeartland
    }
}
