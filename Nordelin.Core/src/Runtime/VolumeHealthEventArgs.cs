/*
 * Carries a VolumeHealth value in an event; it is set through the property after construction.
 */
using Nordelin.Core.Engine.AtomRepository.Models;
using System;

namespace Nordelin.Core.Runtime
{
  public class VolumeHealthEventArgs : EventArgs
  {
    public VolumeHealth VolumeHealth
    {
      get;
      set;
    }
  }
}
