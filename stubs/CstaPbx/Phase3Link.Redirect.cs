// Stand-in for a PBX's CSTA computer link (see Program.cs): the phase III directed pickup (ECMA-285 directedPickupCall).
using System.Collections.Generic;
using CSTAp3V3.CSTA_directed_pickup_call;

namespace CstaPbx
{
    public partial class Phase3Link
    {
        private bool Pickup(DirectedPickupCallArgument pickup, List<Delivery> events)
        {
            return Switch.Pickup(CallOf(pickup.CallToBePickedUp), DeviceOf(pickup.CallToBePickedUp), Number(pickup.RequestingDevice), events);
        }
    }
}
