namespace Cinema
{
    /// <summary>
    /// Обобщенный ключ выключения звука 
    /// </summary>
    public static class SystemMute
    {
        /// <summary>
        /// Получить значения
        /// </summary>
        /// <returns></returns>
        public static bool Get()
        {
            // Starts as true and is ANDed with every channel's Mute, so one unmuted channel makes
            // the result false. With no devices or no channels, the result is true.
            bool mute = true;
            foreach(TCPnet.Device d in TCPnet.DeviceList.Values)
            {
                // Control bits are read from each device before its channel list is checked, so
                // this makes network traffic for every device.
                TCPnet.ReadControlBits(d);
                for (int i = 0; i < d.CL.Count; i++)
                    mute &= d.CL[i].Mute;
            }

            return mute;
        }
    }
}
