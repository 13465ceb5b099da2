namespace BlessedIdols
{
    // One refinement in progress: the item, its grades and the roll.
    internal sealed class Attempt
    {
        public string Prefab;
        public ItemDrop.ItemData Original;
        public int Quality;
        public int From;
        public int Fallback;
        public int Chance;
        /// <summary>
        /// Zero faces leaves the game's own upgrade chance in place.
        /// </summary>
        public int Faces;
        public int Face;
        public ItemDrop.ItemData.SharedData Idol;
        public float IdolChance;
        public float IdolBreak;
        public bool Rolled;
        public bool Succeeded;
    }
}
