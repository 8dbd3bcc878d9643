/*
 * Keeps named groups of raster images (one group per map-source key) and lets a button show, hide
 * or select a whole group at once. New rasters are first recorded in an in-memory registry and a
 * pending queue; FlushPending later writes them into Xrecords under a RASTRNET_GROUPS dictionary
 * in the drawing's named objects dictionary. Each toggle or select call merges the in-memory ids
 * with those stored in the drawing, opens them in a transaction, and drops ids whose rasters are
 * gone from both stores. Selection is not set inside the call but by a one-shot 250 ms WinForms
 * timer that applies it to the active document.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RastrNet.Core.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Basemap
{
    /// <summary>
    /// Именованные группы растров по источнику карты:
    ///   • кнопка → растр виден + ВЫДЕЛЕН (выделение ставится с короткой задержкой);
    ///   • повторный клик → растр скрыт.
    /// Видимость — штатный флаг ShowImage; состав групп хранится в словаре DWG.
    /// </summary>
    public static class GroupManager
    {
        /// <summary>
        /// Group names used as keys in both the in-memory registry and the drawing dictionary;
        /// lookups in the registry ignore case.
        /// </summary>
        public const string NspdKey = "RSTR_NSPD";
        public const string FgislkKey = "RSTR_FGISLK";
        public const string YandexKey = "RSTR_YANDEX";
        public const string GoogleKey = "RSTR_GOOGLE";
        public const string RstzKey = "RSTR_RSTZ";

        /// <summary>
        /// Shared re-entry flag for ToggleAndSelect, ToggleGroup and SelectGroup: a call arriving
        /// while another is running is dropped, not queued.
        /// </summary>
        private static volatile bool _busy;
        /// <summary>
        /// Key of the sub-dictionary created under the drawing's named objects dictionary; each
        /// entry in it is one group's Xrecord.
        /// </summary>
        private const string GROUPS_DICT_KEY = "RASTRNET_GROUPS";
        /// <summary>
        /// Group-code under which raster ids are stored in each group Xrecord. The Xrecord helpers
        /// below write and read it.
        /// </summary>
        private const int ID_TYPE_CODE = 340;

        // Реестр групп в памяти и ОТЛОЖЕННЫЕ добавления: AssignToGroup только копит id,
        // а запись в DWG — FlushPending.
        private static readonly Dictionary<string, List<ObjectId>> _groupsRam =
            new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both _groupsRam and _pendingAdd; EnsureGroupedLive also holds it while it reads
        /// the drawing.
        /// </summary>
        private static readonly object _ramLock = new object();
        /// <summary>
        /// Group/raster pairs not yet written to the drawing. The same pair may be queued twice;
        /// XRecordAdd skips ids already stored.
        /// </summary>
        private static readonly List<KeyValuePair<string, ObjectId>> _pendingAdd =
            new List<KeyValuePair<string, ObjectId>>();

        /// <summary>
        /// Several providers share one key, so their rasters toggle together; for example YandexSat
        /// and YandexMapRu both give RSTR_YANDEX, and any value not listed falls back to RSTR_NSPD.
        /// </summary>
        public static string GetProviderKey(MapProviderId mapProviderId)
        {
            switch (mapProviderId)
            {
                case MapProviderId.NspdEgrn: return NspdKey;
                case MapProviderId.NspdBase: return NspdKey;
                case MapProviderId.FgislkForest: return FgislkKey;
                case MapProviderId.FgislkBase: return FgislkKey;
                case MapProviderId.YandexMap: return YandexKey;
                case MapProviderId.YandexSat: return YandexKey;
                case MapProviderId.GoogleHybrid: return GoogleKey;
                case MapProviderId.YandexMapRu: return YandexKey;
                case MapProviderId.GoogleHybridEn: return GoogleKey;
                default: return NspdKey;
            }
        }

        public static string GetRstzKey() => RstzKey;

        /// <summary>Регистрируем вставленный растр в группе.</summary>
        public static void AssignToGroup(RasterImage rasterImage, Database db, Transaction tr, string groupName)
        {
            // A null raster or an empty name is ignored silently, without logging.
            if (rasterImage == null || string.IsNullOrEmpty(groupName)) return;
            try
            {
                ObjectId id = rasterImage.ObjectId;
                // A raster not yet added to a database has a null id and cannot be stored, so it
                // is skipped.
                if (id == ObjectId.Null) return;
                lock (_ramLock)
                {
                    if (!_groupsRam.TryGetValue(groupName, out var list))
                        _groupsRam[groupName] = list = new List<ObjectId>();
                    // The registry list keeps each id once; the pending queue takes every call, so
                    // flushing is what removes repeats.
                    if (!list.Contains(id)) list.Add(id);
                    _pendingAdd.Add(new KeyValuePair<string, ObjectId>(groupName, id));
                }
                RuntimeLog.WriteLine($"[Group] registered {id} -> '{groupName}' (pending DWG)");
            }
            catch (System.Exception ex)
            {
                RuntimeLog.WriteLine($"[Group] Assign FAIL '{groupName}': {ex.Message}");
            }
        }

        /// <summary>Переносим все отложенные назначения в словарь групп DWG.</summary>
        public static void FlushPending()
        {
            List<KeyValuePair<string, ObjectId>> items;
            // Snapshot and clear under the lock, so DWG work runs outside it. Assignments made
            // during a flush, or while no drawing is active, wait for the next flush.
            lock (_ramLock)
            {
                // The active-document check happens before the queue is cleared, so with no
                // drawing open the items stay queued instead of being lost.
                if (_pendingAdd.Count == 0 || Application.DocumentManager.MdiActiveDocument == null) return;
                items = new List<KeyValuePair<string, ObjectId>>(_pendingAdd);
                _pendingAdd.Clear();
            }
            // The document is read again outside the lock; the items are written to whatever
            // drawing is active at this point.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            try
            {
                // A document lock is taken because this can run outside a command context, and the
                // writes below modify the named objects dictionary.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // All items go into one transaction; XRecordAdd catches and logs its own
                    // errors, so one bad item does not stop the rest. A failure of the transaction
                    // itself is only logged, and the cleared items are not put back in the queue.
                    foreach (var kv in items)
                        XRecordAdd(db, tr, kv.Key, kv.Value);
                    tr.Commit();
                }
                RuntimeLog.WriteLine($"[Group] DWG flushed: {items.Count} obj");
            }
            catch (System.Exception ex)
            {
                RuntimeLog.WriteLine($"[Group] FlushPending fail: {ex.Message}");
            }
        }

        /// <summary>Делит id группы на живые растры и мёртвые id (удалённые/недействительные).</summary>
        private static List<RasterImage> CollectLive(Transaction tr, List<ObjectId> ids, out List<ObjectId> dead)
        {
            // Sorts ids into usable rasters and dead ids. A null or invalid id, an id that throws
            // on open, an object that is not a RasterImage and an erased raster all count as dead.
            // Live rasters come back opened ForRead in the caller's transaction.
            var live = new List<RasterImage>();
            dead = new List<ObjectId>();
            foreach (var id in ids)
            {
                if (id == ObjectId.Null || !id.IsValid)
                {
                    dead.Add(id);
                    continue;
                }
                try
                {
                    var r = tr.GetObject(id, OpenMode.ForRead) as RasterImage;
                    if (r != null && !r.IsErased) live.Add(r);
                    else dead.Add(id);
                }
                catch (System.Exception)
                {
                    dead.Add(id);
                }
            }
            return live;
        }

        // ─── Toggle ──────────────────────────────────────────────────────

        /// <summary>Показать/скрыть группу по клику кнопки; показанные растры выделяются.</summary>
        public static void ToggleAndSelect(string groupName)
        {
            // Only this entry point logs a dropped re-entrant call; ToggleGroup and SelectGroup
            // return without a trace.
            if (_busy) { RuntimeLog.WriteLine($"[Group] re-enter '{groupName}'"); return; }
            _busy = true;
            try { ToggleAndSelectCore(groupName); }
            catch (System.Exception ex) { RuntimeLog.WriteLine($"[Group] ToggleAndSelect FAIL '{groupName}': {ex}"); }
            finally { _busy = false; }
        }

        public static void ToggleGroup(string groupName)
        {
            if (_busy) return;
            _busy = true;
            try { ToggleCore(groupName); }
            catch (System.Exception ex) { RuntimeLog.WriteLine($"[Group] Toggle FAIL '{groupName}': {ex}"); }
            finally { _busy = false; }
        }

        /// <summary>Только выделить видимые живые растры группы.</summary>
        public static void SelectGroup(string groupName)
        {
            if (_busy) return;
            _busy = true;
            try { SelectCore(groupName); }
            catch (System.Exception ex) { RuntimeLog.WriteLine($"[Group] Select FAIL '{groupName}': {ex}"); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Shows and selects the group, or hides it. The choice depends on current visibility: if
        /// any live raster is shown, all are hidden; if none is shown, all are shown. For example,
        /// 3 live rasters with 1 visible gives show = false, so all 3 are hidden. Only when showing
        /// is a selection scheduled.
        /// </summary>
        private static void ToggleAndSelectCore(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // Returns null, after warning on the command line, when neither memory nor the drawing
            // knows any id for the group.
            var ids = EnsureGroupedLive(groupName, ed);
            if (ids == null) return;

            bool show;
            List<ObjectId> visibleIds;
            using (doc.LockDocument())
            {
                List<ObjectId> dead;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var list = CollectLive(tr, ids, out dead);
                    // When every id is dead, the transaction is committed and the dead ids are
                    // purged from both stores before returning, so the next click starts from a
                    // clean group.
                    if (list.Count == 0) { tr.Commit(); RamRemove(groupName, dead, db); ed.WriteMessage($"\n⚠ '{groupName}': нет живых растров (все удалены)."); return; }

                    bool anyOn = false;
                    foreach (var r in list) { if (r.ShowImage) { anyOn = true; break; } }
                    show = !anyOn;

                    foreach (var r in list)
                    {
                        // CollectLive opened the rasters ForRead, so each one must be upgraded
                        // before ShowImage can be written.
                        r.UpgradeOpen();
                        r.ShowImage = show;
                        r.DowngradeOpen();
                    }

                    // Собираем ObjectId для отложенного выделения
                    visibleIds = new List<ObjectId>();
                    foreach (var r in list)
                        visibleIds.Add(r.ObjectId);

                    tr.Commit();
                }
                // Purging runs after the toggle transaction has closed, in its own transaction,
                // and it removes ids from the registry and from the group's Xrecord.
                RamRemove(groupName, dead, db);   // ← убираем удалённые растры из группы
                try { ed.Regen(); } catch (System.Exception rex) { RuntimeLog.WriteLine("[Group] Regen: " + rex.Message); }

                // visibleIds holds every live raster, whatever the new state, so the hidden branch
                // reports the same count.
                if (show && visibleIds.Count > 0)
                {
                    ScheduleSelection(visibleIds.ToArray());
                    ed.WriteMessage($"\n👁 Показано: {visibleIds.Count} растр(ов) '{groupName}' — ручки/выделение включатся сразу после команды (Delete/Move).");
                }
                else
                {
                    ed.WriteMessage($"\n🙈 Скрыто: {visibleIds.Count} растр(ов) '{groupName}' (повтор покажет и выделит).");
                }
            }
        }

        /// <summary>
        /// Same all-or-nothing rule as ToggleAndSelectCore: any visible raster means hide all,
        /// otherwise show all. It only toggles and never selects.
        /// </summary>
        private static void ToggleCore(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var ids = EnsureGroupedLive(groupName, ed);
            if (ids == null) return;

            bool anyVisible = false;
            using (doc.LockDocument())
            {
                List<ObjectId> dead;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var list = CollectLive(tr, ids, out dead);
                    if (list.Count == 0)
                    {
                        tr.Commit(); RamRemove(groupName, dead, db);
                        ed.WriteMessage($"\n⚠ '{groupName}': нет живых растров.");
                        return;
                    }
                    // anyVisible records the state before the change, so the message below reads
                    // "hidden" when it was true.
                    foreach (var r in list) { if (r.ShowImage) { anyVisible = true; break; } }
                    foreach (var r in list)
                    {
                        r.UpgradeOpen();
                        r.ShowImage = !anyVisible;   // ShowImage — штатный флаг видимости
                        r.DowngradeOpen();
                    }
                    tr.Commit();
                }
                RamRemove(groupName, dead, db);   // ← убираем удалённые растры из группы
                try { ed.Regen(); } catch { }
                ed.WriteMessage($"\n{(anyVisible ? "🙈 Скрыто" : "👁 Показано")}: {groupName}.");
            }
        }

        /// <summary>
        /// Selects only the live rasters that are currently shown and changes no visibility. Hidden
        /// rasters are left out even though they are alive.
        /// </summary>
        private static void SelectCore(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var ids = EnsureGroupedLive(groupName, ed);
            if (ids == null) return;

            var alive = new List<ObjectId>();
            List<ObjectId> dead;
            // Only reads are done here, so no document lock is taken around this transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var r in CollectLive(tr, ids, out dead))
                {
                    if (r.ShowImage) alive.Add(r.ObjectId);
                }
                tr.Commit();
            }
            // Dead ids found while reading are still purged, even when nothing ends up selected.
            RamRemove(groupName, dead, db);
            if (alive.Count == 0)
            {
                ed.WriteMessage($"\n⚠ '{groupName}': нет ВИДИМЫХ живых растров.");
                return;
            }
            ScheduleSelection(alive.ToArray());
            ed.WriteMessage($"\n✅ Выбрано {alive.Count} растр(ов) '{groupName}' (выделение включится после команды).");
        }

        /// <summary>Ставит выделение растров по таймеру, уже после завершения текущей команды.</summary>
        private static void ScheduleSelection(ObjectId[] ids)
        {
            // Each call gets its own selector object that carries the ids and its timer, so
            // overlapping schedules do not share state.
            var selector = new IdleSelector();
            selector.PendingIds = ids;
            // An empty array never starts a timer, so no tick ever calls SetImpliedSelection with
            // nothing in it.
            if (selector.PendingIds == null || selector.PendingIds.Length == 0) return;
            // A WinForms timer raises Tick on the UI thread's message loop, so the selection
            // happens after the current handler has returned, about 250 ms later.
            selector.IdleTimer = new System.Windows.Forms.Timer { Interval = 250 };
            selector.IdleTimer.Tick += selector.OnIdleTick;
            selector.IdleTimer.Start();
        }

        /// <summary>Берёт группу из RAM, дополняет её id из словаря DWG и отдаёт КОПИЮ списка.</summary>
        private static List<ObjectId> EnsureGroupedLive(string groupName, Editor ed)
        {
            // The lock is held for the whole merge, including the drawing read, so no assignment
            // or removal can change the list while it is being built.
            lock (_ramLock)
            {
                // When the group is already in the registry, drawing ids are added straight into
                // the registry list. A group known only from the drawing gets a temporary list
                // that is not stored.
                if (!_groupsRam.TryGetValue(groupName, out var list) || list == null)
                    list = new List<ObjectId>();

                // Ids are read from the active document's database, not from the caller's, so
                // groups are per drawing only as far as the stored Xrecords are.
                var db0 = Application.DocumentManager.MdiActiveDocument?.Database;
                if (db0 != null)
                {
                    using (var tr0 = db0.TransactionManager.StartTransaction())
                    {
                        // Merging keeps each id once; for example, registry [A] plus drawing [A,
                        // B] gives [A, B].
                        foreach (var id in XRecordRead(db0, tr0, groupName))
                            if (!list.Contains(id)) list.Add(id);
                        tr0.Commit();
                    }
                }

                if (list.Count == 0)
                {
                    ed?.WriteMessage($"\n⚠ '{groupName}': растров не загружено.");
                    return null;
                }
                // A copy is returned so callers can iterate and purge outside the lock without
                // touching the registry list.
                return new List<ObjectId>(list);
            }
        }

        // ─── Хранение групп в словаре DWG (Xrecord) ──────────────────────
#pragma warning disable CA1416, CS0618
        private static void XRecordAdd(Database db, Transaction tr, string groupName, ObjectId rasterId)
        {
            // Adds one raster id to a group's Xrecord, creating the Xrecord on the group's first
            // id. Errors are logged and swallowed, so the caller's transaction can still commit.
            try
            {
                DBDictionary nod = GetOrCreateGroupsNod(db, tr);
                if (nod.Contains(groupName))
                {
                    // The existing Xrecord is opened ForWrite straight away, because its data is
                    // replaced whole, not edited in place.
                    var xr = (Xrecord)tr.GetObject(nod.GetAt(groupName), OpenMode.ForWrite);
                    // уникален: не плодим дубликаты при повторных назначениях
                    var existing = new List<ObjectId>();
                    var rbEx = xr.Data;
                    if (rbEx != null)
                    {
                        foreach (TypedValue tvE in rbEx)
                            if (tvE.TypeCode == ID_TYPE_CODE && tvE.Value is ObjectId idE) existing.Add(idE);
                    }
                    // Repeated assignments leave the record unchanged; for example, stored [A, B]
                    // plus B returns early, while plus C rebuilds the record as [A, B, C].
                    if (existing.Contains(rasterId)) return;
                    existing.Add(rasterId);
                    // Entries with other type codes are not carried over; the rebuilt buffer holds
                    // only code-340 ids.
                    xr.Data = new ResultBuffer(RebuildTvs(existing));
                }
                else
                {
                    // nod must be open for write before SetAt; a newly created one already is.
                    if (!nod.IsWriteEnabled) nod.UpgradeOpen();
                    // A new group starts as an Xrecord holding a single code-340 entry, added to
                    // the dictionary and then registered with the transaction.
                    var xr = new Xrecord();
                    xr.Data = new ResultBuffer(new TypedValue(ID_TYPE_CODE, rasterId));
                    nod.SetAt(groupName, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
            }
            catch (System.Exception ex)
            {
                RuntimeLog.WriteLine($"[Group] XRecord add fail '{groupName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites a group's Xrecord without the given ids. A missing group is left alone, and ids
        /// that are not stored are ignored.
        /// </summary>
        private static void XRecordRemove(Database db, Transaction tr, string groupName, IEnumerable<ObjectId> toRemove)
        {
            try
            {
                DBDictionary nod = GetOrCreateGroupsNod(db, tr);
                if (!nod.Contains(groupName)) return;
                var xr = (Xrecord)tr.GetObject(nod.GetAt(groupName), OpenMode.ForWrite);
                var list = new List<ObjectId>();
                var rb = xr.Data;
                if (rb != null)
                {
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == ID_TYPE_CODE && tv.Value is ObjectId oid) list.Add(oid);
                }
                // List.Remove drops only the first match, but each id is stored once because
                // XRecordAdd skips duplicates.
                foreach (var r in toRemove) list.Remove(r);
                // Removing every id leaves an Xrecord with an empty buffer; the group entry itself
                // stays in the dictionary.
                xr.Data = new ResultBuffer(RebuildTvs(list));
            }
            catch (System.Exception ex)
            {
                RuntimeLog.WriteLine($"[Group] XRecord remove fail '{groupName}': {ex.Message}");
            }
        }

        // ─── RAM-реестр групп ────────────────────────────────────────────
        private static void RamRemove(string groupName, List<ObjectId> ids, Database dbHint = null)
        {
            // With nothing dead there is nothing to purge, so no transaction is opened.
            if (ids == null || ids.Count == 0) return;
            lock (_ramLock)
            {
                if (_groupsRam.TryGetValue(groupName, out var list))
                {
                    // Only a group already in the registry is edited here; the drawing copy is
                    // purged below either way.
                    foreach (var id in ids) list.Remove(id);
                }
            }
            // Callers pass their own database; the fallback is the active document's. When neither
            // is available, only memory is purged.
            var db = dbHint ?? Application.DocumentManager.MdiActiveDocument?.Database;
            if (db != null)
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    XRecordRemove(db, tr, groupName, ids);
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the RASTRNET_GROUPS dictionary opened ForRead when it exists. Otherwise it
        /// creates it and returns it already write-enabled, which is why XRecordAdd checks
        /// IsWriteEnabled before SetAt. Even a read through XRecordRead creates the dictionary when
        /// it is absent.
        /// </summary>
        private static DBDictionary GetOrCreateGroupsNod(Database db, Transaction tr)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(GROUPS_DICT_KEY))
                return (DBDictionary)tr.GetObject(nod.GetAt(GROUPS_DICT_KEY), OpenMode.ForRead);
            // The named objects dictionary was opened ForRead, so it must be upgraded before a new
            // entry can be attached.
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(GROUPS_DICT_KEY, d);
            tr.AddNewlyCreatedDBObject(d, true);
            RuntimeLog.WriteLine("[Group] created NOD dictionary '" + GROUPS_DICT_KEY + "'");
            return d;
        }

        /// <summary>
        /// Returns the group's stored ids, or an empty list when the group, its data or the read
        /// itself fails; read errors are only logged.
        /// </summary>
        private static List<ObjectId> XRecordRead(Database db, Transaction tr, string groupName)
        {
            var list = new List<ObjectId>();
            try
            {
                DBDictionary nod = GetOrCreateGroupsNod(db, tr);
                if (!nod.Contains(groupName)) return list;
                var xr = (Xrecord)tr.GetObject(nod.GetAt(groupName), OpenMode.ForRead);
                ResultBuffer rb = xr.Data;
                if (rb == null) return list;
                foreach (TypedValue tv in rb)
                {
                    // Null and invalid ids are filtered out here, so callers get no ids that
                    // CollectLive would reject on those grounds alone.
                    if (tv.TypeCode == ID_TYPE_CODE && tv.Value is ObjectId oid && oid != ObjectId.Null && oid.IsValid)
                        list.Add(oid);
                }
            }
            catch (System.Exception ex)
            {
                RuntimeLog.WriteLine($"[Group] XRecord read fail '{groupName}': {ex.Message}");
            }
            return list;
        }

        /// <summary>
        /// Turns ids into one code-340 TypedValue each, in the same order; for example, 2 ids give
        /// a 2-element array.
        /// </summary>
        private static TypedValue[] RebuildTvs(List<ObjectId> ids)
        {
            var tvs = new TypedValue[ids.Count];
            for (int i = 0; i < ids.Count; i++) tvs[i] = new TypedValue(ID_TYPE_CODE, ids[i]);
            return tvs;
        }
#pragma warning restore CA1416, CS0618

        /// <summary>
        /// Holds a pending selection and the timer that will apply it.
        /// </summary>
        private sealed class IdleSelector
        {
            public System.Windows.Forms.Timer IdleTimer;
            public ObjectId[] PendingIds;

            internal void OnIdleTick(object sender, EventArgs e)
            {
                // Stopping and disposing on the first tick makes the timer one-shot, so the
                // selection is applied at most once.
                IdleTimer.Stop();
                IdleTimer.Dispose();
                try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    // Sets the editor's implied (pickfirst) selection in whatever document is
                    // active when the tick fires; with no document the ids are dropped.
                    doc.Editor.SetImpliedSelection(PendingIds);
                    RuntimeLog.WriteLine($"[Group] idle-select applied: {PendingIds.Length} obj");
                }
                catch (System.Exception ex)
                {
                    RuntimeLog.WriteLine("[Group] idle-select FAIL: " + ex.Message);
                }
            }
        }
    }
}
