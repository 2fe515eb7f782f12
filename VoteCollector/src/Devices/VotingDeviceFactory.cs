/*
 * Instantiates a VotingDevice by class name within the Devices namespace through reflection and
 * its parameterless constructor, throwing ArgumentException when no such type resolves.
 */
using System;

namespace VoteCollector.Devices
{
  static class VotingDeviceFactory
  {
    public static VotingDevice Create(string name)
    {
      name = "VoteCollector.Devices." + name;
      Type type = Type.GetType(name);
      if (type == null)
        throw new ArgumentException("Failed to create VotingDevice object '" + name + "'.");
      
      return (VotingDevice)Activator.CreateInstance(type);
    }
  }
}
