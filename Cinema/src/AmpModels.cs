namespace Cinema
{
    /// <summary>
    /// Amplifier models; each name is the model text an amplifier reports in its passport, and its value is the model code (passport serial byte 0). DC000 stands for the system node, DCALL for any model.
    /// </summary>
    public enum AmpModels
    {
        DC000 = 0,
        DC600 = 1,
        DC1200 = 2,
        DC1208 = 3,
        DC3000 = 4,
        DCALL = 255
    }
}
