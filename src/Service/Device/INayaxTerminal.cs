/*
 * Adds no members: a Nayax terminal is used exactly as an ICastlesTerminal.
 */
namespace Service.Device
{
    public interface INayaxTerminal : ICastlesTerminal
    {
    }
}
