/*
 * Keeps named groups of raster images, one per map source, and lets the user toggle a group's
 * visibility or select it in the active drawing. Membership lives in two places: a
 * case-insensitive in-memory map, and an Xrecord of hard pointers per group under a dictionary in
 * the drawing's named objects dictionary. A new member goes into memory at once and into a pending
 * queue, which FlushPendingAssignments later writes to the active drawing. The toggle and select
 * paths merge both stores, resolve the ids to live rasters, prune dead ids from both stores, and
 * select the rasters on a short timer so the selection lands after the current command.
 */
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using RastrNet.Core.Models;

namespace App.Map
{
    /// <summary>
    /// All state is static, so every document shares one in-memory map and one pending queue.
    /// </summary>
    public static class RasterGroupManager
    {
        /// <summary>
        /// Guarded by _memLock together with _pending; the ordinal ignore-case comparer makes
        /// "rstr_nspd" and "RSTR_NSPD" the same group.
        /// </summary>
        private static readonly Dictionary<string, List<ObjectId>> _mem =
            new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _memLock = new object();
        /// <summary>
        /// Holds (group, id) pairs that are registered in memory but not yet written to a drawing,
        /// in arrival order.
        /// </summary>
        private static readonly List<KeyValuePair<string, ObjectId>> _pending =
            new List<KeyValuePair<string, ObjectId>>();

        public const string NspdKey = "RSTR_NSPD";
        public const string FgislkKey = "RSTR_FGISLK";
        public const string YandexKey = "RSTR_YANDEX";
        public const string GoogleKey = "RSTR_GOOGLE";
        public const string RstzKey = "RSTR_RSTZ";

        /// <summary>
        /// Name of the dictionary entry in the named objects dictionary that holds one Xrecord per
        /// group.
        /// </summary>
        private const string NodKey = "RASTRNET_GROUPS";
        /// <summary>
        /// DXF group code for a hard-pointer handle; only values with this code are read or written
        /// as members.
        /// </summary>
        private const int HardPointerCode = 340;

        /// <summary>
        /// Several providers share one group; for example, YandexMap, YandexSat and YandexMapRu all
        /// map to RSTR_YANDEX. Any provider not listed falls back to the NSPD group.
        /// </summary>
        public static string GetProviderKey(MapProviderId providerId)
        {
            switch (providerId)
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

        public static string GetRstzKey()
        {
            return RstzKey;
        }

        /// <summary>
        /// Touches only memory and the queue; the drawing is written later by
        /// FlushPendingAssignments, which writes to whatever document is active at that moment.
        /// </summary>
        public static void AssignToGroup(RasterImage image, Database db, Transaction tr, string groupName)
        {
            if (image == null || string.IsNullOrEmpty(groupName)) return;
            try
            {
                var id = image.ObjectId;
                // A raster that is not in a database has a null id, and nothing could be stored
                // for it.
                if (id == ObjectId.Null) return;

                lock (_memLock)
                {
                    List<ObjectId> list;
                    if (!_mem.TryGetValue(groupName, out list)) { _mem[groupName] = list = new List<ObjectId>(); }
                    // The memory list stays free of duplicates, but the queue takes every call;
                    // AddMember drops repeats against the Xrecord.
                    if (!list.Contains(id)) list.Add(id);
                    _pending.Add(new KeyValuePair<string, ObjectId>(groupName, id));
                }
                DiagnosticLog.LogLine("[Group] registered " + id + " -> '" + groupName + "' (pending DWG)");
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Group] Assign FAIL '" + groupName + "': " + ex.Message);
            }
        }

        public static void FlushPendingAssignments()
        {
            List<KeyValuePair<string, ObjectId>> batch;
            lock (_memLock)
            {
                // With no active drawing, the queue is left intact for a later call.
                if (_pending.Count == 0 || Application.DocumentManager.MdiActiveDocument == null) return;
                // Copy and clear under the lock, so the DWG write runs unlocked. Assignments made
                // meanwhile, or while no drawing is active, go into the next flush.
                batch = new List<KeyValuePair<string, ObjectId>>(_pending);
                _pending.Clear();
            }
            // The document is read again after the lock is released, and the whole batch goes into
            // whichever drawing is active now.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            try
            {
                // Writing from outside a command needs the document lock. AddMember logs its own
                // failures, so one bad entry does not stop the rest; a throw out of this block is
                // only logged, because the batch has already been cleared from the queue.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var kv in batch)
                        AddMember(db, tr, kv.Key, kv.Value);
                    tr.Commit();
                }
                DiagnosticLog.LogLine("[Group] DWG flushed: " + batch.Count + " obj");
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Group] FlushPending fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Sorts ids into live rasters, opened for read in the caller's transaction, and dead ids.
        /// Null, invalid, erased, non-raster and unopenable ids all count as dead; for example, [A
        /// live, B erased, Null] gives resolved [A] and dead [B, Null].
        /// </summary>
        private static List<RasterImage> ResolveRasters(
            Transaction tr, List<ObjectId> ids, out List<ObjectId> deadIds)
        {
            var resolved = new List<RasterImage>();
            deadIds = new List<ObjectId>();
            foreach (var id in ids)
            {
                if (id == ObjectId.Null || !id.IsValid) { deadIds.Add(id); continue; }
                try
                {
                    var ri = tr.GetObject(id, OpenMode.ForRead) as RasterImage;
                    if (ri != null && !ri.IsErased) resolved.Add(ri);
                    else deadIds.Add(id);
                }
                catch (Exception) { deadIds.Add(id); }
            }
            return resolved;
        }

        /// <summary>
        /// Removes the ids from memory under the lock first, then from the Xrecord in a transaction
        /// of its own. The optional db lets callers pass the drawing they already hold; otherwise
        /// the active drawing is used.
        /// </summary>
        private static void PruneDeadIds(string groupName, List<ObjectId> deadIds, Database db = null)
        {
            if (deadIds == null || deadIds.Count == 0) return;
            lock (_memLock)
            {
                List<ObjectId> inMem;
                if (_mem.TryGetValue(groupName, out inMem))
                    foreach (var id in deadIds) inMem.Remove(id);
            }
            var doc = db ?? Application.DocumentManager.MdiActiveDocument?.Database;
            if (doc != null)
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    RemoveMembers(doc, tr, groupName, deadIds);
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Merges the Xrecord's members into the group's in-memory list in place, so persisted ids
        /// stay cached when the group already has a memory entry. A new list made for an unknown
        /// group is not stored. The method returns a copy so callers can work outside the lock, or
        /// null after warning when the group has no members at all.
        /// </summary>
        private static List<ObjectId> CollectGroupObjects(string groupName, Editor ed)
        {
            lock (_memLock)
            {
                List<ObjectId> list;
                if (!_mem.TryGetValue(groupName, out list) || list == null)
                    list = new List<ObjectId>();

                var doc = Application.DocumentManager.MdiActiveDocument?.Database;
                if (doc != null)
                {
                    using (var tr = doc.TransactionManager.StartTransaction())
                    {
                        // Reading may also create the RASTRNET_GROUPS dictionary, which this
                        // commit then keeps.
                        foreach (var id in ReadGroupMembership(doc, tr, groupName))
                            if (!list.Contains(id)) list.Add(id);
                        tr.Commit();
                    }
                }

                if (list.Count == 0)
                {
                    ed?.WriteMessage("\n⚠ '" + groupName + "': растров не загружено.");
                    return null;
                }
                return new List<ObjectId>(list);
            }
        }

        /// <summary>
        /// A one-shot WinForms timer runs its tick on the UI thread about 250 ms later, after the
        /// calling command has ended, so SetImpliedSelection makes a pickfirst selection with
        /// grips. The tick uses whatever document is active at that time.
        /// </summary>
        private static void DeferredSelect(ObjectId[] ids)
        {
            if (ids == null || ids.Length == 0) return;
            var t = new System.Windows.Forms.Timer { Interval = 250 };
            t.Tick += (s, e) =>
            {
                // Stopping and disposing on the first tick makes the timer fire exactly once.
                t.Stop();
                t.Dispose();
                try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    doc.Editor.SetImpliedSelection(ids);
                    DiagnosticLog.LogLine("[Group] idle-select applied: " + ids.Length + " obj");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogLine("[Group] idle-select FAIL: " + ex.Message);
                }
            };
            t.Start();
        }


        /// <summary>
        /// Shared by all three public entry points; a call that arrives while one of them is
        /// running returns without doing anything.
        /// </summary>
        private static volatile bool _selecting;

        /// <summary>
        /// Each entry point sets the flag, runs its core and clears the flag in finally, so an
        /// exception cannot leave it stuck.
        /// </summary>
        public static void ToggleAndSelect(string groupName)
        {
            if (_selecting) { DiagnosticLog.LogLine("[Group] re-enter '" + groupName + "'"); return; }
            _selecting = true;
            try { ToggleInner(groupName); }
            catch (Exception ex) { DiagnosticLog.LogLine("[Group] ToggleAndSelect FAIL '" + groupName + "': " + ex); }
            finally { _selecting = false; }
        }

        public static void Toggle(string groupName)
        {
            if (_selecting) return;
            _selecting = true;
            try { ToggleCore(groupName); }
            catch (Exception ex) { DiagnosticLog.LogLine("[Group] Toggle FAIL '" + groupName + "': " + ex); }
            finally { _selecting = false; }
        }

        public static void Select(string groupName)
        {
            if (_selecting) return;
            _selecting = true;
            try { SelectCore(groupName); }
            catch (Exception ex) { DiagnosticLog.LogLine("[Group] Select FAIL '" + groupName + "': " + ex); }
            finally { _selecting = false; }
        }

        /// <summary>
        /// Shows all rasters if none is visible, otherwise hides all. Example: with three live
        /// rasters and one shown, anyVisible is true, so all three are hidden and none is selected;
        /// the next call finds none shown, shows all three and selects them through the timer.
        /// </summary>
        private static void ToggleInner(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var ids = CollectGroupObjects(groupName, ed);
            if (ids == null) return;

            bool newVisibility = false;
            List<ObjectId> idsNow;
            using (var lckDoc = doc.LockDocument())
            {
                List<ObjectId> dead;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var items = ResolveRasters(tr, ids, out dead);
                    // With no live rasters, the group's dead ids are still pruned, so a fully
                    // erased group comes back empty next time.
                    if (items.Count == 0)
                    {
                        tr.Commit();
                        PruneDeadIds(groupName, dead, db);
                        ed.WriteMessage("\n⚠ '" + groupName + "': нет живых растров (все удалены).");
                        return;
                    }

                    bool anyVisible = false;
                    foreach (var ri in items)
                        if (ri.ShowImage) { anyVisible = true; break; }
                    newVisibility = !anyVisible;
                    foreach (var ri in items)
                    {
                        // ResolveRasters opens the rasters for read, so each one is upgraded for
                        // the write and then downgraded again.
                        ri.UpgradeOpen();
                        ri.ShowImage = newVisibility;
                        ri.DowngradeOpen();
                    }

                    idsNow = new List<ObjectId>();
                    foreach (var ri in items) idsNow.Add(ri.ObjectId);
                    tr.Commit();
                }

                // Runs after the commit, so the pruning uses a transaction separate from the one
                // that changed visibility.
                PruneDeadIds(groupName, dead, db);

                // A regen redraws the view so images whose ShowImage changed appear or vanish; a
                // failure is only logged.
                try { ed.Regen(); }
                catch (System.Exception re) { DiagnosticLog.LogLine("[Group] Regen: " + re.Message); }

                if (newVisibility && idsNow.Count > 0)
                {
                    DeferredSelect(idsNow.ToArray());
                    ed.WriteMessage("\n👁 Показано: " + idsNow.Count
                        + " растр(ов) '" + groupName + "' — ручки/выделение включатся сразу после команды (Delete/Move).");
                }
                else
                {
                    ed.WriteMessage("\n🙈 Скрыто: " + idsNow.Count
                        + " растр(ов) '" + groupName + "' (повтор покажет и выделит).");
                }
            }
        }

        /// <summary>
        /// Follows the same visibility rule as ToggleInner but never selects. The message is based
        /// on the old state: visible true means the rasters were just hidden.
        /// </summary>
        private static void ToggleCore(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var ids = CollectGroupObjects(groupName, ed);
            if (ids == null) return;

            bool visible = false;
            using (var lckDoc = doc.LockDocument())
            {
                List<ObjectId> dead;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var items = ResolveRasters(tr, ids, out dead);
                    if (items.Count == 0)
                    {
                        tr.Commit();
                        PruneDeadIds(groupName, dead, db);
                        ed.WriteMessage("\n⚠ '" + groupName + "': нет живых растров.");
                        return;
                    }

                    foreach (var ri in items)
                        if (ri.ShowImage) { visible = true; break; }
                    var newVisibility = !visible;
                    foreach (var ri in items)
                    {
                        ri.UpgradeOpen();
                        ri.ShowImage = newVisibility;
                        ri.DowngradeOpen();
                    }
                    tr.Commit();
                }

                PruneDeadIds(groupName, dead, db);

                try { ed.Regen(); } catch { }

                ed.WriteMessage("\n" + (visible ? "🙈 Скрыто" : "👁 Показано") + ": " + groupName + ".");
            }
        }

        /// <summary>
        /// Only reads rasters, so it takes no document lock. Hidden rasters are left out; for
        /// example, four live rasters with one hidden select three.
        /// </summary>
        private static void SelectCore(string groupName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            var ids = CollectGroupObjects(groupName, ed);
            if (ids == null) return;

            var visibleIds = new List<ObjectId>();
            List<ObjectId> dead;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var ri in ResolveRasters(tr, ids, out dead))
                {
                    if (ri.ShowImage)
                        visibleIds.Add(ri.ObjectId);
                }
                tr.Commit();
            }

            PruneDeadIds(groupName, dead, db);

            if (visibleIds.Count == 0)
            {
                ed.WriteMessage("\n⚠ '" + groupName + "': нет ВИДИМЫХ живых растров.");
                return;
            }

            DeferredSelect(visibleIds.ToArray());
            ed.WriteMessage("\n✅ Выбрано "
                + visibleIds.Count + " растр(ов) '" + groupName
                + "' (выделение включится после команды).");
        }



        /// <summary>
        /// An existing dictionary is returned open for read, so callers that write must upgrade it
        /// or open its entries for write. A newly created dictionary is added through the upgraded
        /// named objects dictionary.
        /// </summary>
        private static DBDictionary GetOrCreateGroupRepo(Database db, Transaction tr)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(NodKey))
                return (DBDictionary)tr.GetObject(nod.GetAt(NodKey), OpenMode.ForRead);

            nod.UpgradeOpen();
            var repo = new DBDictionary();
            nod.SetAt(NodKey, repo);
            tr.AddNewlyCreatedDBObject(repo, true);
            DiagnosticLog.LogLine("[Group] created NOD dictionary '" + NodKey + "'");
            return repo;
        }

        /// <summary>
        /// Returns the group's non-null, valid code-340 ids in stored order and ignores other
        /// codes. A missing group gives an empty list; a throw is logged and returns whatever was
        /// collected before it.
        /// </summary>
        private static List<ObjectId> ReadGroupMembership(Database db, Transaction tr, string groupName)
        {
            var result = new List<ObjectId>();
            try
            {
                var repo = GetOrCreateGroupRepo(db, tr);
                if (!repo.Contains(groupName)) return result;

                var xrec = (Xrecord)tr.GetObject(repo.GetAt(groupName), OpenMode.ForRead);
                var buf = xrec?.Data;
                if (buf == null) return result;

                foreach (TypedValue tv in buf)
                    if (tv.TypeCode == HardPointerCode && tv.Value is ObjectId oid && oid != ObjectId.Null && oid.IsValid)
                        result.Add(oid);
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Group] XRecord read fail '" + groupName + "': " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads the stored pointers and, if the id is new, rewrites the whole buffer with it
        /// appended. Example: stored [A,B], adding B leaves it unchanged and adding C stores
        /// [A,B,C].
        /// </summary>
        private static void AddMember(Database db, Transaction tr, string groupName, ObjectId id)
        {
            try
            {
                var repo = GetOrCreateGroupRepo(db, tr);
                Xrecord xrec;
                if (repo.Contains(groupName))
                {
                    xrec = (Xrecord)tr.GetObject(repo.GetAt(groupName), OpenMode.ForWrite);
                    var existing = new List<ObjectId>();
                    var buf = xrec.Data;
                    if (buf != null)
                        foreach (TypedValue tv in buf)
                            if (tv.TypeCode == HardPointerCode && tv.Value is ObjectId oid) existing.Add(oid);
                    if (existing.Contains(id)) return;
                    existing.Add(id);
                    xrec.Data = new ResultBuffer(BuildBuf(existing));
                }
                else
                {
                    // Needed when GetOrCreateGroupRepo returned an existing dictionary open for
                    // read; a dictionary it just created is already writable.
                    if (!repo.IsWriteEnabled) repo.UpgradeOpen();
                    xrec = new Xrecord();
                    xrec.Data = new ResultBuffer(new TypedValue(HardPointerCode, id));
                    repo.SetAt(groupName, xrec);
                    tr.AddNewlyCreatedDBObject(xrec, true);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Group] XRecord add fail '" + groupName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the first match of each given id and rewrites the buffer. Example: [A,B,C] minus
        /// [B,D] becomes [A,C]. An emptied group keeps its Xrecord, with no data.
        /// </summary>
        private static void RemoveMembers(Database db, Transaction tr, string groupName, IEnumerable<ObjectId> ids)
        {
            try
            {
                var repo = GetOrCreateGroupRepo(db, tr);
                if (!repo.Contains(groupName)) return;

                var xrec = (Xrecord)tr.GetObject(repo.GetAt(groupName), OpenMode.ForWrite);
                var existing = new List<ObjectId>();
                var buf = xrec.Data;
                if (buf != null)
                    foreach (TypedValue tv in buf)
                        if (tv.TypeCode == HardPointerCode && tv.Value is ObjectId oid) existing.Add(oid);
                foreach (var id in ids) existing.Remove(id);
                xrec.Data = new ResultBuffer(BuildBuf(existing));
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine("[Group] XRecord remove fail '" + groupName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps each id as a code-340 value, in list order, for a new ResultBuffer.
        /// </summary>
        private static TypedValue[] BuildBuf(List<ObjectId> ids)
        {
            var arr = new TypedValue[ids.Count];
            for (int i = 0; i < ids.Count; i++)
                arr[i] = new TypedValue(HardPointerCode, ids[i]);
            return arr;
        }
    }
}
