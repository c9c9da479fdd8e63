/*
 * Turns the values a portal keeps on its ZDO into PortalInfo snapshots, and writes edited values
 * back. GetAllPortals asks ZDOMan for every portal, skips one id and sorts the rest by display
 * name. SavePortal writes the tag, password and, if asked, the outbound target and portal
 * connection. The Key constants are the shared names of these ZDO fields: EnergyManager reads and
 * writes the energy and conduit keys under the same names. ValidatePasswordMatch checks a supplied
 * password against a destination's stored password.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalTweaks.Data
{
    public class PortalInfo
    {
        public ZDOID Id { get; set; }
        public string Tag { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public Vector3 Position { get; set; }
        public ZDOID OutboundTarget { get; set; } = ZDOID.None;
        public string OutboundPassword { get; set; } = string.Empty;

        /// <summary>
        /// An empty tag falls back to a label built from the id, so every entry has a name to sort
        /// and show.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Tag) ? $"[Unnamed Portal] ({Id})" : Tag;
    }

    public static class PortalDataManager
    {
        /// <summary>
        /// Values are stored on the portal ZDO under these exact strings. Renaming one means values
        /// already saved under the old name are no longer read.
        /// </summary>
        public const string KeyPassword = "PortalTweaks_Password";
        public const string KeyOutboundTarget = "PortalTweaks_OutboundTarget";
        public const string KeyOutboundPassword = "PortalTweaks_OutboundPassword";
        public const string KeyEnergy = "PortalTweaks_Energy";
        public const string KeyEnergyTime = "PortalTweaks_EnergyTime";
        public const string KeyConduitPlayer = "PortalTweaks_ConduitPlayer";
        public const string KeyConduitTime = "PortalTweaks_ConduitTime";
        public const string KeyConduitTarget = "PortalTweaks_ConduitTarget";

        /// <summary>
        /// Returns null for a null ZDO or one with a None id. Any string field that is not set
        /// comes back empty rather than null.
        /// </summary>
        public static PortalInfo FromZDO(ZDO zdo)
        {
            if (zdo == null || zdo.m_uid == ZDOID.None)
                return null;

            return new PortalInfo
            {
                Id = zdo.m_uid,
                Tag = zdo.GetString(ZDOVars.s_tag, string.Empty),
                Password = zdo.GetString(KeyPassword, string.Empty),
                Position = zdo.GetPosition(),
                OutboundTarget = zdo.GetZDOID(KeyOutboundTarget),
                OutboundPassword = zdo.GetString(KeyOutboundPassword, string.Empty)
            };
        }

        /// <summary>
        /// Returns an empty list, never null, when ZDOMan or its portal list is not available.
        /// </summary>
        public static List<PortalInfo> GetAllPortals(ZDOID excludeId = default)
        {
            var portals = new List<PortalInfo>();
            if (ZDOMan.instance == null)
                return portals;

            var list = ZDOMan.instance.GetPortalList();
            if (list == null)
                return portals;

            foreach (var zdo in list)
            {
                if (zdo == null || zdo.m_uid == ZDOID.None)
                    continue;

                // Drops the portal whose id equals excludeId, so the caller's own portal can be
                // left out of the list.
                if (zdo.m_uid == excludeId)
                    continue;

                var info = FromZDO(zdo);
                if (info != null)
                {
                    portals.Add(info);
                }
            }

            // Sort alphabetically
            portals.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            return portals;
        }

        public static void SavePortal(TeleportWorld portal, string tag, string password, ZDOID outboundTarget, string outboundPassword, bool updateTarget)
        {
            if (portal == null)
                return;

            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return;

            var zdo = netView.GetZDO();
            if (zdo == null)
                return;

            // SetText is only called when the tag actually changes, so an unchanged name causes no
            // write.
            if (tag != portal.GetText())
            {
                portal.SetText(tag);
            }
            // A null password is stored as an empty string, and an empty string reads back as "no
            // password".
            zdo.Set(KeyPassword, password ?? string.Empty);

            // With updateTarget false, the stored target, its password and the live connection are
            // all left as they were.
            if (updateTarget)
            {
                zdo.Set(KeyOutboundTarget, outboundTarget);
                zdo.Set(KeyOutboundPassword, outboundPassword ?? string.Empty);
                // This sets the portal connection that EnergyManager reads back through
                // GetConnectionZDOID for distance and conduit checks.
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, outboundTarget);
            }
        }

        /// <summary>
        /// An empty or null destination password always passes. Otherwise the strings are compared
        /// exactly and case-sensitively, so a null supplied password fails against any set
        /// password.
        /// </summary>
        public static bool ValidatePasswordMatch(string targetPortalPassword, string suppliedOutboundPassword, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrEmpty(targetPortalPassword))
                return true; // No password on destination

            if (targetPortalPassword == suppliedOutboundPassword)
                return true; // Success

            error = "Password mismatch: incorrect password for destination.";
            return false;
        }
    }
}
