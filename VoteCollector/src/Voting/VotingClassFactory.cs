/*
 * Creates a VotingClass by reflection from a class name in the Voting namespace; the app-type
 * enum's name can serve as that class name.
 */
using System;
using VoteCollector.Devices;

namespace VoteCollector.Voting
{
  static class VotingClassFactory
  {
    public static VotingClass Create(VotingAppType votingAppType, VotingDevice device, string arg, string secretKey = null)
    {
      var name = votingAppType.ToString();
      return Create(name, device, arg, secretKey);
    }

    public static VotingClass Create(string name, VotingDevice device, string arg, string secretKey = null)
    {
      name = "VoteCollector.Voting." + name;
      Type type = Type.GetType(name);
      if (type == null)
        throw new ArgumentException("Failed to create VotingClass object '" + name + "'.");

      // The type needs a public constructor taking a VotingDevice and two strings.
      return (VotingClass)Activator.CreateInstance(type, device, arg, secretKey);
    }
  }
}
