/*
 * Reads and writes the favorite flag stored in a user string as a version prefix, a colon and a
 * boolean, and reports whether the stored form may be edited.
 */
using System;

namespace ObjectManager.Outliner
{
    internal sealed class FavoriteValue
    {
        public FavoriteValue(bool isFavorite, bool canEdit)
        {
            IsFavorite = isFavorite;
            CanEdit = canEdit;
        }

        public bool IsFavorite { get; }
        public bool CanEdit { get; }
    }

    internal static class FavoriteCodec
    {
        /// <summary>
        /// User-string key under which the favorite value is stored on objects and layers.
        /// </summary>
        public const string UserStringKey = "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite";

        /// <summary>
        /// Empty or whitespace means no favorite that may be set. Text without a colon, or with the
        /// colon first or last, is unreadable and locked. Otherwise the text after the first colon
        /// must parse as a boolean, and editing is allowed only for prefix "1". Examples: "1:true"
        /// gives favorite and editable; "2:true" gives favorite but locked; "1:yes" gives not
        /// favorite and locked.
        /// </summary>
        public static FavoriteValue Read(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new FavoriteValue(false, canEdit: true);
            }

            int separator = value.IndexOf(':');
            if (separator <= 0 || separator == value.Length - 1)
            {
                return new FavoriteValue(false, canEdit: false);
            }

            string formatVersion = value.Substring(0, separator);
            return bool.TryParse(value.Substring(separator + 1), out bool favorite)
                ? new FavoriteValue(favorite, canEdit: string.Equals(formatVersion, "1", StringComparison.Ordinal))
                : new FavoriteValue(false, canEdit: false);
        }

        public static string Write(bool favorite)
        {
            // Clearing returns null rather than "1:false", so the user string is absent when an
            // item is not a favorite.
            return favorite ? "1:true" : null;
        }
    }
}
