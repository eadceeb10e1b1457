/*
 * Describes a firmware release as strings: version, release, size, MD5 checksum and changelog.
 */
using System;

namespace Quavefen.Models
{
    public class GetCurrentFirmwareVersionDeviceResponse
    {
        public string Version { get; set; }
        public string Release { get; set; }
        public string Size { get; set; }
        public string MD5 { get; set; }
        public string Changelog { get; set; }
    }
}
