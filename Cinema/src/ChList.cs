/*
 * Keeps a snapshot of EQ parameters for every channel of every device in DrawControll.ChList, and
 * uses it to compare and share EQ and gain settings among channels with the same type number.
 * Create rebuilds the snapshot, and Contains, Parameter and EqualToEQ search it, so they see
 * values as of the last Create. CopyParameters is the main path. It rebuilds the snapshot and
 * compares the dragged channel's EQ and group gain with the target group. When they differ it
 * calls sourceSelect, applies DrawControll.CopySouce, and retags the channel. SetEQ and
 * GetChannels walk the live TCPnet.DeviceList instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cinema
{

    public static class ChList
    {
        /// <summary>
        /// Linear scan of the snapshot by channel TypeN; an empty snapshot gives false.
        /// </summary>
        public static bool Contains(int typeN)
        {
            foreach (EQParam param in DrawControll.ChList)
            {
                if (param.Chan.TypeN == typeN)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A type with no channel in the snapshot counts as equal, so nothing is copied for an
        /// empty group. Otherwise the first matching channel's EQ bytes are compared with eq's
        /// bytes.
        /// </summary>
        public static bool EqualToEQ(int groupTypeN, Equalizer eq)
        {
            if (!Contains(groupTypeN))
            {
                return true;
            }
            byte[] one = Parameter(groupTypeN).Chan.EQ.Data();
            byte[] two = eq.Data();
            return Functions.EqualBytes(one, two);
        }

        /// <summary>
        /// Returns the first snapshot entry with this TypeN, or null. EqualToEQ calls it only after
        /// Contains succeeds, and the Group case in CopyParameters runs only when EqualToEQ
        /// returned false, so neither gets null.
        /// </summary>
        public static EQParam Parameter(int typeN)
        {
            foreach (EQParam param in DrawControll.ChList)
            {
                if (param.Chan.TypeN == typeN)
                {
                    return param;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the same EQ bytes into every live channel with this TypeN and saves each one on
        /// its own device by channel Id.
        /// </summary>
        public static void SetEQ(int typeN, byte[] data)
        {
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                foreach (TCPnet.Device.Channel cn in dev.CL)
                {
                    if (cn.TypeN == typeN)
                    {
                        cn.EQ.Data(data);
                        dev.SaveEQ(cn.Id);
                    }
                }
            }
        }

        public static void Create()
        {
            // Clearing first keeps repeated calls from piling up duplicate entries.
            DrawControll.ChList.Clear();
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                foreach (TCPnet.Device.Channel cn in dev.CL)
                {
                    DrawControll.ChList.Add(new EQParam(dev, dev.Id, cn.Id, cn.Type, cn.EQ.Data(), cn.EQ.Fs()));
                }
            }
        }

        /// <summary>
        /// cN is an index into dev.CL. groupTypeN is the type the channel is moved into and is also
        /// used to find its channel name through ChannelTypes.Type.
        /// </summary>
        public static void CopyParameters(TCPnet.Device dev, int cN, int groupTypeN, Action sourceSelect)
        {
            int chTypeN = dev.CL[cN].TypeN;
            Equalizer eq = dev.CL[cN].EQ;
            Log.Add("DragChannelCinema dev:" + ChannelTypes.Type(chTypeN) + " tag:" + ChannelTypes.Type(groupTypeN));
            // The snapshot is rebuilt so EqualToEQ and Parameter compare against current EQ
            // values.
            Create();
            bool groupGain = true;
            TCPnet.Device.Channel pDestChan = dev.CL[cN];
            TCPnet.Device.Channel[] chans = GetChannels(ChannelTypes.Type(groupTypeN));
            // Only GroupGain is compared, and only against the first group channel. With no
            // channels of that type groupGain stays true, so later code can index chans[0] only
            // when chans is non-empty.
            if (chans.Count() > 0)
            {   //equal levels
                groupGain = chans[0].GroupGain.Value == dev.CL[cN].GroupGain.Value;
            }
            Log.Add("EqualToEQ: groupTypeN=" + groupTypeN + " chTypeN=" + chTypeN);
            // The user is asked only when EQ or group gain differs. When both match, CopySouce
            // keeps its earlier value, but neither switch below runs.
            if (!(EqualToEQ(groupTypeN, eq) && groupGain))
            {
                sourceSelect();
                Log.Add("DrawControll.CopySouce=" + DrawControll.CopySouce);
            }
            //copy input EQ
            if (!EqualToEQ(groupTypeN, eq))
            {
                // Group pulls the group's EQ into the dragged channel. Channel pushes the dragged
                // channel's EQ to every channel already of the group type. Reset clears the
                // dragged EQ, saves it, then pushes the cleared EQ to the group. Any other
                // CopySouce value copies nothing.
                switch (DrawControll.CopySouce)
                {
                    case DrawControll.CopySouces.Group:
                        eq.Data(Parameter(groupTypeN).Chan.EQ.Data());
                        dev.SaveEQ(cN);
                        break;
                    case DrawControll.CopySouces.Channel:
                        SetEQ(groupTypeN, eq.Data());
                        break;
                    case DrawControll.CopySouces.Reset:
                        eq.Reset();
                        dev.SaveEQ(cN);
                        SetEQ(groupTypeN, eq.Data());
                        break;
                }
            }
            //copy input and group gain
            if (!groupGain)
            {
                // Group copies both gains from the first group channel. Channel pushes the dragged
                // channel's gains to every group channel. Reset zeroes the dragged channel's
                // GroupGain and both gains of the group, leaving the dragged InGain as is.
                switch (DrawControll.CopySouce)
                {
                    case DrawControll.CopySouces.Group:
                        pDestChan.InGain.Value = chans[0].InGain.Value;
                        pDestChan.GroupGain.Value = chans[0].GroupGain.Value;
                        break;
                    case DrawControll.CopySouces.Channel:
                        foreach (TCPnet.Device.Channel chan in chans)
                        {
                            chan.InGain.Value = pDestChan.InGain.Value;
                            chan.GroupGain.Value = pDestChan.GroupGain.Value;
                        }
                        break;
                    case DrawControll.CopySouces.Reset:
                        pDestChan.GroupGain.Value = 0f;
                        foreach (TCPnet.Device.Channel chan in chans)
                        {
                            chan.InGain.Value = 0f;
                            chan.GroupGain.Value = 0f;
                        }
                        break;
                }
            }
            // Retagging comes last, so SetEQ above, which matches on TypeN, does not count the
            // dragged channel as part of the group it copies into.
            dev.CL[cN].TypeN = groupTypeN;
            TCPnet.WriteChTypeName(dev.CL[cN]);
        }

        /// <summary>
        /// Matches on the Type string, not TypeN, and returns an empty array when no channel
        /// matches.
        /// </summary>
        public static TCPnet.Device.Channel[] GetChannels(string typeStr)
        {
            List<TCPnet.Device.Channel> chans = new List<TCPnet.Device.Channel>();
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                foreach (TCPnet.Device.Channel chan in dev.CL)
                {
                    if (chan.Type == typeStr)
                    {
                        chans.Add(chan);
                    }
                }
            }
            return chans.ToArray();
        }

    }
}
