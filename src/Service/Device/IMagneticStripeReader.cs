/*
 * Declares no members, so any class can implement it without adding code.
 */
namespace Service.Device
{
    public interface IMagneticStripeReader
    {
    }
}
