namespace VoteCollector.Devices
{
  /// <summary>
  /// Configuration and state of one base station, as the drivers read it from the base.
  /// </summary>
  class BaseConfiguration
  {
    public int ID { get; private set; }
    public string Serial { get; set; }
    public int Channel { get; set; }
    public int MinKeypad { get; set; }
    public int MaxKeypad { get; set; }
    public int PowerLevel { get; set; }
    public bool Connected { get; set; }
    public bool LostConnection { get; set; }

    public BaseConfiguration(int id)
    {
      ID = id;
    }
  }
}
