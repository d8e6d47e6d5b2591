/*
 * Holds one frame's stitch outcome; the scroll loop adds NewRows on Matched and counts consecutive
 * ReachedEnd frames toward auto-finish.
 */
namespace GuluPet.Capture
{
    /// <summary>一次滚动帧拼接的匹配结果。</summary>
    public struct ScrollMatch
    {
        public bool Matched;
        public int NewRows;
        public bool ReachedEnd;

        public override string ToString()
        {
            return "matched=" + Matched + " newRows=" + NewRows + " end=" + ReachedEnd;
        }
    }
}
