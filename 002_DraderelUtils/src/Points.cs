namespace Draderel.Utils {
    /// <summary>
    /// How TextUtils.Cut marks a text it shortened. The beginning of the text is always kept;
    /// the points count into the length.
    /// </summary>
    public enum Points {
        /// <summary>A plain cut, no points.</summary>
        Null,
        Empty = Null,
        Never = Null,
        /// <summary>Keeps the left part only, for numbers and ids.</summary>
        Left = Null,
        CutString = Null,

        /// <summary>Three dots "..." at the end.</summary>
        Append,
        Drei = Append,
        NormalDotsGerman = Append,
        End = Append,
        Last = Append,
        Beginning = Append,

        /// <summary>The one-character ellipsis "…" in place of three dots.</summary>
        ElipeseReplacement,

        /// <summary>Cut at the last word boundary before the limit, no points.</summary>
        Wort
    }
}
