/*
 * Runs the admin portal manager. Open asks the server for a listing, and Show presents it as a
 * searchable list paged 64 rows at a time. Picking a row opens Edit, where Save records the portal
 * in _editing and sends an access change. Applied then reports the result only for that pending
 * portal. A single _dialog is kept open at a time: Close tears it down and clears _editing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Travel
{
    internal static class PortalManagement
    {
        private const int PageSize = 64;
        private static KitDialog _dialog;
        private static ZDOID _editing = ZDOID.None;

        /// <summary>
        /// Needs a local player, a network instance and admin rights, plus either running as server
        /// or the server having the travel module.
        /// </summary>
        internal static bool Available() => Player.m_localPlayer && ZNet.instance && Settings.CanAdmin && (ZNet.instance.IsServer() || ModuleSetParity.ServerModule("travel") == ModulePresence.Present);

        internal static void Open()
        {
            if (!Available()) return;
            SettingsWindow.Close();
            PortalNet.RequestManagement();
        }

        internal static void Close()
        {
            if (_dialog != null) _dialog.Close();
            _dialog = null;
            _editing = ZDOID.None;
        }

        internal static void Show(PortalListing listing)
        {
            if (!Available()) return;
            if (listing.Status != PortalListStatus.Ok || !listing.Serving)
            {
                Notify(Lang.T("travel.portal_management_unavailable", "Could not load portals"));
                return;
            }
            Close();
            var dialog = _dialog = Kit.Dialog(Lang.T("travel.portals", "Portals"), 420);
            // The position is captured once, so distances stay fixed while the dialog is open.
            var position = Player.m_localPlayer.transform.position;
            var query = "";
            var page = 0;
            KitList list = null;
            KitButton previous = null, next = null;
            System.Action refresh = () =>
            {
                // The search callback is registered before the list and buttons exist, so refresh
                // does nothing until all three are assigned.
                if (list == null || previous == null || next == null) return;
                var rows = PortalRules.Rows(listing.Portals, default, position.x, position.z, null, query);
                list.Clear();
                // For example, page 1 shows rows 64 to 127, and Next stays enabled only while 128
                // is less than the row count.
                var first = page * PageSize;
                for (var i = first; i < Math.Min(first + PageSize, rows.Count); i++)
                {
                    var portal = rows[i].Portal;
                    var row = list.AddRow(rows[i].Name);
                    row.Meta = MapRules.FormatDistance(rows[i].Distance) + " · " + PortalRules.Label(portal.Access);
                    row.OnClick = () => Edit(portal);
                }
                previous.Interactable = page > 0;
                next.Interactable = first + PageSize < rows.Count;
            };
            // A new query restarts at page 0, because the old page may be past the end of the
            // filtered rows.
            Kit.Search(dialog.Body, PortalRules.SearchPlaceholder(listing.Portals.Count), text => { query = text; page = 0; refresh(); });
            list = Kit.List(dialog.Body, 320f);
            previous = dialog.AddButton(Lang.T("travel.previous_portals", "Previous"), () => { page--; refresh(); }, false, false);
            next = dialog.AddButton(Lang.T("travel.next_portals", "Next"), () => { page++; refresh(); }, false, false);
            dialog.AddButton(Lang.T("travel.close", "Close"), null, false, true);
            refresh();
        }

        private static void Edit(PortalEntry portal)
        {
            if (!Available()) return;
            Close();
            var dialog = _dialog = Kit.Dialog(TransportRules.PortalName(portal.Tag), 420);
            var access = portal.Access;
            var modes = PortalRules.Choices(access, false, true);
            var labels = Array.ConvertAll(modes, PortalRules.Label);
            Kit.Segmented(dialog.Body, labels, (int)access, index => access = modes[index]);
            var account = dialog.AddInput("", 96, Lang.T("travel.portal_new_owner", "New owner account ID"), false, true);
            // Cancel requests the listing again rather than only closing.
            dialog.AddButton(Lang.T("travel.cancel", "Cancel"), PortalNet.RequestManagement, false, true);
            dialog.AddButton(Lang.T("travel.save", "Save"), () =>
            {
                // The id is recorded before the request, so Applied can match the reply to this
                // portal.
                _editing = new ZDOID(portal.Key.User, portal.Key.Id);
                PortalNet.RequestAccess(_editing, access, account.Value);
            }, true, true);
        }

        internal static void Applied(ZDOID portal, bool changed)
        {
            // Replies for other portals, or arriving when no edit is pending, are ignored.
            if (_editing.IsNone() || portal != _editing) return;
            _editing = ZDOID.None;
            Notify(changed ? Lang.T("travel.portal_access_saved", "Portal updated") : Lang.T("travel.portal_access_refused", "Could not update portal"));
        }

        private static void Notify(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
    }
}
