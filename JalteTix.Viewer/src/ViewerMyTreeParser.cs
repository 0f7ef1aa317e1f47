/*
 * Turns a my-connections JSON document into an ordered list of machine folders for the viewer's
 * list. ParseMachineFolders reads up to three root arrays. Recent connections that have no
 * customer become one folder with a fixed caption, each customer inside a group becomes a folder
 * captioned with the group and customer names, and each ungrouped customer becomes a folder under
 * its own name. Every machine element is mapped the same way: ReadString reads strings trimmed,
 * ViewerHubClient.NormalizeSessionId normalizes the last-session digits, and
 * FormatMachineListLabel builds the label, using HasHumanListName and PickMachineListName to
 * choose the name part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalteTix.Viewer
{
    /// <summary>
    /// Harita veya sunucu json 'my-connections' ağacından müşteri/makine satırlarına ulaşmak (test edilebilir parser).
    /// </summary>
    internal static class ViewerMyTreeParser
    {
        /// <summary>
        /// Returns true when the trimmed caption starts with the same text as the
        /// recent-connections folder caption, compared ordinally, so "Bağlantılarım (Tanımsız)"
        /// matches; null, empty or whitespace input gives false.
        /// </summary>
        public static bool IsMyConnectionsFolder(string? caption)
        {
            return !string.IsNullOrWhiteSpace(caption)
                && caption.Trim().StartsWith("Bağlantılarım", StringComparison.Ordinal);
        }

        /// <summary>
        /// my-connections json dökümü (agent / sunucu) — önce: yumuşak sıralanan «Bağlantılarım (Tanımsız)» (öne), sonra tüm müşteri klasörleri/seksiyonlar alfabetik.
        /// </summary>
        public static IReadOnlyList<MachineListFolderVm> ParseMachineFolders(JsonDocument doc)
        {
            var folders = new List<MachineListFolderVm>();
            var root = doc.RootElement;

            // A missing key or a value that is not an array skips that section without error. The
            // groups and ungroupedCustomers sections use the same check, so an empty root object
            // yields an empty list.
            if (root.TryGetProperty("myRecentConnections", out var recent) && recent.ValueKind == JsonValueKind.Array)
            {
                AddRecentConnectionFolders(folders, recent);
            }

            if (root.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in groups.EnumerateArray())
                {
                    var gname = ReadString(g, "name");
                    if (!g.TryGetProperty("customers", out var custs) || custs.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (var c in custs.EnumerateArray())
                    {
                        var cname = ReadString(c, "name");
                        // With group "A" and customer "B" the caption is "A — B". An empty group
                        // name leaves only the customer name, which may itself be empty.
                        var caption = string.IsNullOrEmpty(gname) ? cname : gname + " — " + cname;
                        var machines = ReadMachines(c);
                        // A customer with no machines gets no folder, here and for ungrouped
                        // customers.
                        if (machines.Count > 0)
                        {
                            folders.Add(new MachineListFolderVm { Caption = caption, Machines = machines });
                        }
                    }
                }
            }

            if (root.TryGetProperty("ungroupedCustomers", out var ungrouped) && ungrouped.ValueKind == JsonValueKind.Array)
            {
                foreach (var c in ungrouped.EnumerateArray())
                {
                    var cname = ReadString(c, "name");
                    var machines = ReadMachines(c);
                    if (machines.Count > 0)
                    {
                        // An ungrouped customer with a blank name gets the caption "—".
                        folders.Add(new MachineListFolderVm { Caption = string.IsNullOrWhiteSpace(cname) ? "—" : cname.Trim(), Machines = machines });
                    }
                }
            }

            // Captions listed here are pinned to the top in the rank given, and lookup ignores
            // case. Only the recent folder's caption is listed, so a customer folder that carries
            // the same caption is pinned too.
            var recentOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Bağlantılarım (Tanımsız)"] = 0,
            };
            var topRecents = folders
                .Where(f => recentOrder.ContainsKey(f.Caption))
                .OrderBy(f => recentOrder[f.Caption])
                .ToList();
            // When a pinned folder exists, the other folders are sorted by caption in the current
            // culture, ignoring case, and placed after it; otherwise the whole list is sorted the
            // same way.
            if (topRecents.Count > 0)
            {
                var others = folders
                    .Where(f => !recentOrder.ContainsKey(f.Caption))
                    .OrderBy(x => x.Caption, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                folders.Clear();
                folders.AddRange(topRecents);
                folders.AddRange(others);
            }
            else
            {
                folders.Sort((a, b) => string.Compare(a.Caption, b.Caption, StringComparison.CurrentCultureIgnoreCase));
            }

            return folders;
        }

        /// <summary>
        /// Gathers recent-connection rows that are not tied to a customer into a single folder,
        /// which is added only if at least one row passes both filters.
        /// </summary>
        private static void AddRecentConnectionFolders(List<MachineListFolderVm> folders, JsonElement arr)
        {
            // Başlıklı satırlar için ayrı müşteri klasörü yok (sunucudan gelse de yoks say)
            var rows = new List<MachineListRowVm>();
            foreach (var m in arr.EnumerateArray())
            {
                var row = MapRecentConnectionRow(m);
                // Drops a row only when it has no numeric id and fewer than six normalized session
                // digits. A row with id 7 and no digits is kept.
                if (row.Id == 0 && row.NormalizedDigits.Length < 6)
                {
                    continue;
                }

                // Rows that belong to a customer are skipped.
                if (RecentRowHasCustomer(m))
                {
                    continue;
                }

                rows.Add(row);
            }

            if (rows.Count > 0)
            {
                folders.Add(
                    new MachineListFolderVm
                    {
                        Caption = "Bağlantılarım (Tanımsız)",
                        Machines = rows,
                    });
            }
        }

        /// <summary>
        /// An explicit boolean hasCustomer decides the answer. When the field is absent or not a
        /// boolean, a non-empty trimmed customerName counts as having a customer.
        /// </summary>
        private static bool RecentRowHasCustomer(JsonElement m)
        {
            if (m.TryGetProperty("hasCustomer", out var e))
            {
                if (e.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (e.ValueKind == JsonValueKind.False)
                {
                    return false;
                }
            }

            // Eski sunucu: alan/ad yoksa
            return ReadString(m, "customerName").Length > 0;
        }

        /// <summary>
        /// Uses the same per-machine rules as ReadMachines. A missing, non-numeric or out-of-range
        /// id becomes 0, and online is true only for a JSON true.
        /// </summary>
        private static MachineListRowVm MapRecentConnectionRow(JsonElement m)
        {
            var id = m.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var vId) ? vId : 0L;
            var disp = ReadString(m, "displayName");
            var st = ReadString(m, "stableMachineKey");
            var friendly = ReadString(m, "friendlyName");
            var lastSessionRaw = ReadString(m, "lastSessionDigits");
            var candidateNorm = ViewerHubClient.NormalizeSessionId(lastSessionRaw);

            var lbl = FormatMachineListLabel(disp, friendly, st, id, lastSessionRaw);
            var onl = m.TryGetProperty("online", out var onEl) && onEl.ValueKind == JsonValueKind.True;
            var friendlyTrim = string.IsNullOrWhiteSpace(friendly) ? null : friendly.Trim();
            return new MachineListRowVm
            {
                Id = id,
                DisplayLabel = lbl,
                NormalizedDigits = candidateNorm,
                Online = onl,
                FriendlyName = friendlyTrim,
            };
        }

        /// <summary>
        /// Returns an empty list when machines is missing or not an array; otherwise it maps every
        /// element and sorts the rows by label in the current culture, ignoring case.
        /// </summary>
        private static List<MachineListRowVm> ReadMachines(JsonElement customerEl)
        {
            var list = new List<MachineListRowVm>();
            if (!customerEl.TryGetProperty("machines", out var machines) || machines.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var m in machines.EnumerateArray())
            {
                var id = m.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var vId) ? vId : 0L;
                var disp = ReadString(m, "displayName");
                var st = ReadString(m, "stableMachineKey");
                var friendly = ReadString(m, "friendlyName");
                var lastSessionRaw = ReadString(m, "lastSessionDigits");
                var candidateNorm = ViewerHubClient.NormalizeSessionId(lastSessionRaw);

                var lbl = FormatMachineListLabel(disp, friendly, st, id, lastSessionRaw);
                var onl = m.TryGetProperty("online", out var onEl) && onEl.ValueKind == JsonValueKind.True;
                var friendlyTrim = string.IsNullOrWhiteSpace(friendly) ? null : friendly.Trim();
                list.Add(
                    new MachineListRowVm
                    {
                        Id = id,
                        DisplayLabel = lbl,
                        NormalizedDigits = candidateNorm,
                        Online = onl,
                        FriendlyName = friendlyTrim,
                    });
            }

            list.Sort((a, b) => string.Compare(a.DisplayLabel, b.DisplayLabel, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        /// <summary>
        /// Gives an empty string for a missing or non-string property and the trimmed value
        /// otherwise, so callers never receive null.
        /// </summary>
        private static string ReadString(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            {
                return "";
            }

            return (v.GetString() ?? "").Trim();
        }

        /// <summary>
        /// Any non-blank friendly name counts as a real name. A display name counts only when it is
        /// not just the stable key (ignoring case) and not the "#" plus id form, e.g. "#42" for id
        /// 42.
        /// </summary>
        private static bool HasHumanListName(string disp, string friendly, string stableKey, long id)
        {
            if (!string.IsNullOrWhiteSpace(friendly))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(disp))
            {
                return false;
            }

            var d = disp.Trim();
            if (stableKey.Length > 0 && string.Equals(d, stableKey.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(d, "#" + id.ToString(), StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>6+ hane ve insan adı bulunsa: şema «sayı-ad» (tek giriş alanına aynı metin).</summary>
        private static string FormatMachineListLabel(string disp, string friendly, string stableKey, long id, string digitsRaw)
        {
            // With no real name, any non-blank normalized digits become the whole label. With a
            // name and six or more digits the label is "digits-name", e.g. "123456-Office". With a
            // name but fewer digits, the trimmed display name is used if present, otherwise the
            // picked name.
            var digits = ViewerHubClient.NormalizeSessionId(digitsRaw);
            if (!HasHumanListName(disp, friendly, stableKey, id))
            {
                if (digits.Length >= 6)
                {
                    return digits;
                }

                if (!string.IsNullOrWhiteSpace(digits))
                {
                    return digits;
                }

                return PickMachineListName(disp, friendly, stableKey, id);
            }

            var name = PickMachineListName(disp, friendly, stableKey, id);
            if (digits.Length >= 6)
            {
                // When the picked name is only the stable key, for example when the friendly name
                // equals it, "Makine #id" takes its place in the label.
                if (stableKey.Length > 0 && string.Equals(name, stableKey, StringComparison.OrdinalIgnoreCase))
                {
                    name = $"Makine #{id}";
                }

                return digits + "-" + name;
            }

            if (!string.IsNullOrWhiteSpace(disp))
            {
                return disp.Trim();
            }

            return name;
        }

        /// <summary>
        /// Order of preference: a display name that differs from the stable key, then the friendly
        /// name, then the display name even if it equals the key, then the stable key, and finally
        /// "Makine #id".
        /// </summary>
        private static string PickMachineListName(string displayName, string friendlyName, string stableKey, long id)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                if (stableKey.Length == 0 || !string.Equals(displayName.Trim(), stableKey, StringComparison.OrdinalIgnoreCase))
                {
                    return displayName.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                return friendlyName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName.Trim();
            }

            if (stableKey.Length > 0)
            {
                return stableKey;
            }

            return $"Makine #{id}";
        }
    }
}
