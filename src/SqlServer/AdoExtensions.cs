/*
 * Extension methods that keep per-column markers (indexed, selected) and arbitrary values in a
 * DataColumn's ExtendedProperties under string keys. The generic getter and setter return false
 * for a blank key. The marker helpers wrap them with keys from SqlKeyWords.
 */
using System;
using System.Data;

namespace Seagull.Data.DataBuilder.SqlServer
{
    public static class AdoExtensions
    {
        public static void Indexed(this DataColumn column, bool on)
        {
            column.SetExtendedProperty(SqlKeyWords.IsIndexed, on);
        }

        public static bool IsIndexed(this DataColumn column)
        {
            var value = false;
            // A missing or DBNull marker reads as false, because the out value stays default.
            column.GetExtendedProperty(SqlKeyWords.IsIndexed, out value);
            return value;
        }

        public static void RemoveIndexed(this DataColumn column)
        {
            column.ClearExtendedProperty(SqlKeyWords.IsIndexed);
        }

        public static void Select(this DataColumn column, bool on)
        {
            column.SetExtendedProperty(SqlKeyWords.IsSelected, on);
        }
        public static bool IsSelected(this DataColumn column)
        {
            var value = false;
            column.GetExtendedProperty(SqlKeyWords.IsSelected, out value);
            return value;
        }

        public static void RemoveSelection(this DataColumn column)
        {
            column.ClearExtendedProperty(SqlKeyWords.IsSelected);
        }

        public static bool ClearExtendedProperty(this DataColumn column, string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Removing an absent key changes nothing, yet true is still returned.
            column.ExtendedProperties.Remove(name);
            return true;
        }

        public static bool HasExtendedProperty(this DataColumn column, string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            return column.ExtendedProperties[name] != null;
        }

        /// <summary>
        /// Returns false and default(T) for a blank name or an absent or DBNull entry. A stored
        /// value of another type throws InvalidCastException at the cast; for example, an int read
        /// as bool.
        /// </summary>
        public static bool GetExtendedProperty<T>(this DataColumn column, string name, out T value)
        {
            value = default(T);
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            if (column.ExtendedProperties[name] == null || 
                column.ExtendedProperties[name] == DBNull.Value)
            {
                return false;
            }
            value = (T) column.ExtendedProperties[name];
            return true;
        }

        /// <summary>
        /// Overwrites any existing value; storing null makes HasExtendedProperty report false for
        /// that name.
        /// </summary>
        public static bool SetExtendedProperty<T>(this DataColumn column, string name, T value)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            column.ExtendedProperties[name] = value;
            return true;
        }
    }
}
