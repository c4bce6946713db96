/*
 * Declares a controller that adds no members, so all its behaviour comes from BaseController.
 */
namespace RensaTo.HwCtrl;

public class BluetoothController : BaseController
{
}
