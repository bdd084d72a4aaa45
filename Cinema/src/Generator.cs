/*
 * Drives noise test signals. It turns on every device's generator, then on a background thread
 * unmutes one channel group or one channel at a time for interval milliseconds, cycling until a
 * flag is cleared. RNGroups and RNChannels do both directions. To start, they mute everything, set
 * master volume, turn the generators on under a progress dialog and launch the rotation through
 * Executor. To stop, they wait for the rotation to end, mute, turn the generators off and unmute.
 * The rotation loops poll the static flags on Interface (GroupsNoise, ChannelsNoise, AppExit)
 * between steps. RotateNoise and interval are shared with the stopping code and CheckOff.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace Cinema
{
    public static class Generator
    {
        /// <summary>
        /// RoundDev and RoundChan are read together by index in the rotate mode. Step i unmutes
        /// device RoundDev[i], channel RoundChan[i], so step 0 is device 0, channel 1. Both hold
        /// eight entries to match that loop.
        /// </summary>
        private static int[] RoundDev = { 0, 2, 3, 3, 2, 0, 1, 1 };
        private static int[] RoundChan = { 1, 1, 1, 0, 0, 0, 0, 1 };
        /// <summary>
        /// Holds the interval last given to a rotation thread, in milliseconds; CheckOff reuses it.
        /// </summary>
        private static int interval = 1;
        public static bool RotateNoise = false;
        private static Form mainForm;

        public static void RNGroups(List<List<TCPnet.Device.Channel>> groupList, Form form, bool on, int interval)
        {
            mainForm = form;
            // Clearing GroupsNoise here, when on is false, is what ends the RotateGroups loop.
            Interface.GroupsNoise = on;
            if (on)
            {
                TCPnet.MuteAll(true);
                TCPnet.MakroMasterVolume(70);
                Progress.Show(mainForm, "Wait", Generator_On);
                // The interval is passed boxed as object and unboxed to int in RotateGroups.
                Interface.RotNoiseThread = Executor.Execute(RotateGroups, interval, groupList);
            }
            else
            {
                // Waits on the UI thread until RotateGroups clears RotateNoise after seeing
                // GroupsNoise false, running the UI work its SelectGroup may be waiting for.
                while (RotateNoise)
                {
                    Application.DoEvents();
                }
                // Muting comes before the generators are switched off and unmuting after, so the
                // stop runs with everything muted.
                TCPnet.MuteAll(true);
                Progress.Show(mainForm, "Wait", Generator_Off);
                TCPnet.MuteAll(false);
                TCPnet.AudioSystemResend();
            }
        }

        public static bool RNChannels(Form form, bool on, int interval)
        {
            mainForm = form;
            if (on)
            {
                TCPnet.MuteAll(true);
                TCPnet.MakroMasterVolume(70);
                Progress.Show(mainForm, "Wait", Generator_On);
                Interface.RotNoiseThread = Executor.Execute(RotateChan, interval);
                return true;
            }
            else
            {
                // Clearing ChannelsNoise ends the RotateChan loop at its next check.
                Interface.ChannelsNoise = false;
                while (RotateNoise)
                {
                }
                TCPnet.MuteAll(true);
                Progress.Show(mainForm, "Wait", Generator_Off);
                TCPnet.MuteAll(false);
                TCPnet.AudioSystemResend();
                return false;
            }
        }

        private static ExitStatus Generator_On(Progress.StageDelegate stageDelegate)
        {
            // The progress starts at one device's share, then reports (i+1)*100/count. With 4
            // devices that gives 25, then 25, 50, 75, 100.
            stageDelegate((int)(100.0f / TCPnet.DeviceList.Count));
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.DeviceList[i].Generator.NoiseOn(-13);
                stageDelegate((int)((i + 1) * 100.0f / TCPnet.DeviceList.Count));
            }
            return ExitStatus.Ok;
        }

        private static ExitStatus Generator_Off(Progress.StageDelegate stageDelegate)
        {
            stageDelegate((int)(100.0f / TCPnet.DeviceList.Count));
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.DeviceList[i].Generator.Off();
                stageDelegate((int)((i + 1) * 100.0f / TCPnet.DeviceList.Count));
            }
            TCPnet.AudioSystemResend();
            return ExitStatus.Ok;
        }

        private static void RotateGroups(object objInterval, object objGroupList)
        {
            interval = (int)objInterval;
            List<List<TCPnet.Device.Channel>> groupList = (List<List<TCPnet.Device.Channel>>)objGroupList;
            Interface.GroupsNoise = true;
            // groupList must hold at least one group. chans starts as the first group and then
            // always holds the group unmuted last, so each step mutes only that group before
            // unmuting the next.
            List<TCPnet.Device.Channel> chans = groupList[0];
            RotateNoise = true;
            while (Interface.GroupsNoise && !Interface.AppExit)
            {
                foreach (List<TCPnet.Device.Channel> chanList in groupList)
                {
                    // Both flags are checked before each group, so a stop takes effect after at
                    // most one interval.
                    if (Interface.AppExit)
                    {
                        break;
                    }
                    if (!Interface.GroupsNoise)
                    {
                        break;
                    }
                    foreach (TCPnet.Device.Channel ch in chans)
                    {
                        ch.Mute = true;
                    }
                    foreach (TCPnet.Device.Channel ch in chanList)
                    {
                        ch.Mute = false;
                    }
                    // Each group is selected by its first channel's Type, so every inner list must
                    // be non-empty.
                    DrawControll.SelectGroup(chanList[0].Type);
                    Thread.Sleep(interval);
                    chans = chanList;
                }
            }
            // Cleared only after the loop ends, which releases the wait in RNGroups.
            RotateNoise = false;
        }

        private static void RotateChan(object objInterval)
        {
            const int mode_rotate = 1;
            const int mode_random = 2;
            Interface.ChannelsNoise = true;
            interval = (int)objInterval;
            // The first step mutes device 0, channel 0 before unmuting the next channel.
            TCPnet.Device.Channel currentChan = TCPnet.DeviceList[0].CL[0];
            // With mode fixed to mode_random, the loop walks every channel of every device in
            // DeviceList.Values order, one at a time.
            int mode = mode_random;
            while (Interface.ChannelsNoise)
            {
                switch (mode)
                {
                    case mode_rotate:
                        for (int i = 0; i < 8; i++)
                        {
                            if (Interface.AppExit || !Interface.ChannelsNoise)
                            {
                                // Clearing the flag makes the outer while end once the for loop is
                                // left.
                                Interface.ChannelsNoise = false;
                                break;
                            }
                            currentChan.Mute = true;
                            GetChannel(RoundDev[i], RoundChan[i]).Mute = false;
                            Thread.Sleep(interval);
                            currentChan = GetChannel(RoundDev[i], RoundChan[i]);
                        }
                        break;
                    case mode_random:
                        foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
                        {
                            foreach (TCPnet.Device.Channel chan in dev.CL)
                            {
                                // The break leaves only the channel loop. Each remaining device
                                // breaks again at its first check, and then the while loop ends
                                // because ChannelsNoise is false.
                                if (Interface.AppExit || !Interface.ChannelsNoise)
                                {
                                    Interface.ChannelsNoise = false;
                                    break;
                                }
                                currentChan.Mute = true;
                                chan.Mute = false;
                                Thread.Sleep(interval);
                                currentChan = chan;
                            }
                        }
                        break;
                }
            }
        }

        private static TCPnet.Device.Channel GetChannel(int devId, int chId)
        {
            // devId goes through the DeviceList indexer and chId indexes that device's CL.
            return TCPnet.DeviceList[devId].CL[chId];
        }

        public static void Off()
        {
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.DeviceList[i].Generator.Off();
            }
            TCPnet.AudioSystemResend();
        }

        public static void CheckOff()
        {
            // Only one-group and channel noise are handled here; GroupsNoise is not checked or
            // cleared.
            if ((Interface.OneGroupNoise || Interface.ChannelsNoise))
            {
                Interface.OneGroupNoise = false;
                Interface.ChannelsNoise = false;
                //GEN mode off
                Off();
                // Waiting twice the last interval is longer than one rotation step's sleep, so a
                // running rotation reaches its flag check first.
                Thread.Sleep(interval * 2);
            }
        }
    }
}
