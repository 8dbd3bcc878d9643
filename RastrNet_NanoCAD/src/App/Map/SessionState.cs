/*
 * Process-wide mutable state that the commands and group operations share through static fields.
 * SlotValues holds 81 entries indexed by slot number and carries group names, layer names and
 * folder paths. GetSlotName returns an entry as a string, or "" when it is null or not a string.
 * An index outside 0..80 throws IndexOutOfRangeException.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace App.Map
{
    public static class SessionState
    {
        public static string GetSlotName(int pGroup) => SlotValues[pGroup] as string ?? "";

        public static bool SuppressParamPrompt;
        public static bool SuppressCleanPrompt;
        public static int PendingCount;
        public static bool HasPendingChanges;
        public static int CurrentIndex;
        public static string SelectedGroupName;
        public static int RetryCount;
        public static bool IsDialogOpen;
        public static bool AutoCadMode = false;
        public static bool IsLoginRequired = false;
        public static string LastLayerName = "";
        public static string LastGroupName = "";
        public static DateTime LastUpdated = new System.DateTime(1, 1, 1);
        /// <summary>
        /// Fixed size 81 means that valid slot indexes run from 0 to 80. The named constants below
        /// and the literal indexes used in GroupOperations fall within that range.
        /// </summary>
        public static object[] SlotValues = new object[81];
        public static List<Teigha.DatabaseServices.ObjectId> SelectedIds = new List<Teigha.DatabaseServices.ObjectId>();
        public static List<Teigha.DatabaseServices.ObjectId> PendingIds = new List<Teigha.DatabaseServices.ObjectId>();

        public const int SlotZero = 0;
        public const int SlotOne = 1;
        public const int SlotTwo = 2;
        public const int SlotThree = 3;
        public const int SlotFive = 5;
        public const int SlotSix = 6;
    }
}
