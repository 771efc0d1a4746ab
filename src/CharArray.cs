namespace Update
{
    class CharArray
    {
        /* Counts the non-null characters in the start of an array */
        public static int strlen(char[] s)
        {
            for (int i = 0; i < s.Length; i++)
                if (s[i] == '\0')
                    return i;
            // With no '\0' present, the whole array counts, so an empty array gives 0.
            return s.Length;
        }
    }
}
