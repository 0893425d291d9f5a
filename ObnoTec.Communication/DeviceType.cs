namespace ObnoTec.Communication
{
    /// <summary>
    /// The unit models, named as Helper.ParseName finds them in a unit's name; Device stands for
    /// any other name.
    /// </summary>
    public enum DeviceType
    {
        Device,
        MyoPlus1Pro,
        MyoPlus2Pro,
        MyoPlus4Pro
    }
}
