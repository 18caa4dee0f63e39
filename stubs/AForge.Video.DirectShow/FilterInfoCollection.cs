// Stand-in for AForge.Video.DirectShow (DirectShow device listing; no DirectShow here): the machine
// has one video input device, the stand-in camera that VideoCaptureDevice drives.
using System;
using System.Collections;

namespace AForge.Video.DirectShow
{
    /// <summary>Device categories, by their DirectShow category id.</summary>
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    /// <summary>One device: its friendly name and the moniker string that opens it.</summary>
    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }
        public string MonikerString { get; }
    }

    /// <summary>The devices of one category present on the machine.</summary>
    public class FilterInfoCollection : CollectionBase
    {
        public FilterInfoCollection(Guid category)
        {
            if (category == FilterCategory.VideoInputDevice)
                InnerList.Add(new FilterInfo(VideoCaptureDevice.StandInName, VideoCaptureDevice.StandInMoniker));
        }

        public FilterInfo this[int index] => (FilterInfo)InnerList[index];
    }
}
