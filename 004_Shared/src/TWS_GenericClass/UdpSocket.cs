/*
 * Declares a single delegate type that takes no arguments and returns nothing.
 */
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.GenericClass
{
    public delegate void updateUserInfoCompletedEvent();
  }
