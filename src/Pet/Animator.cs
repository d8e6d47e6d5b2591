/*
 * Plays frames for one skin against time. Play picks a named state and rewinds it. The caller then
 * passes elapsed milliseconds to Advance, which returns the frame file to draw, and
 * CurrentFrameFile reads the same position without moving time. SetSkin clears the state, so
 * Advance returns null until Play is called again.
 */
namespace GuluPet.Pet
{
    /// <summary>
    /// 帧动画引擎：管理当前状态下的帧序列、帧索引与时序。
    /// 由外部按 dt 推进（用于自定义形象），内置形象也走同一套引擎。
    /// </summary>
    public class Animator
    {
        private Skin _skin;
        private AnimState _state;
        private int _frame;
        /// <summary>
        /// Milliseconds left over that have not yet filled a whole frame. They are kept between
        /// calls, so uneven ticks still average out to the state's frame rate.
        /// </summary>
        private double _acc;
        private bool _finished;

        public string StateName => _state == null ? "" : _state.Name;

        public bool Finished { get { return _finished; } }

        public int FrameIndex { get { return _frame; } }

        public double TargetFps { get { return _state == null ? 8.0 : _state.Fps; } }

        public bool Loop { get { return _state == null || _state.Loop; } }

        public void SetSkin(Skin skin)
        {
            _skin = skin;
            _state = null;
        }

        /// <summary>当前加载的形象。</summary>
        public Skin Skin => _skin;

        /// <summary>切换到指定状态并从第 0 帧开始。</summary>
        public void Play(string stateName, bool force = false)
        {
            if (_skin == null) return;
            // This compares the resolved state, so an unknown name that GetState turns into the
            // idle already playing does not restart it.
            var next = _skin.GetState(stateName);
            if (!force && _state != null && _state == next) return;
            if (next == null) return;
            if (next.Frames == null || next.Frames.Length == 0) return;
            _state = next;
            _frame = 0;
            _acc = 0;
            _finished = false;
        }

        /// <summary>
        /// 推进动画，返回本次应显示的帧资源名（找不到返回 null）。
        /// </summary>
        public string Advance(double dtMs)
        {
            if (_state == null) return null;
            _acc += dtMs;
            double frameMs = _state.FrameMs;
            // Example at Fps 10 (100 ms per frame): with 30 ms carried and dt 250, two frames
            // advance and 80 ms remain. At the last frame a looping state wraps to 0, while a
            // one-shot state sets Finished and holds its last frame.
            while (_acc >= frameMs)
            {
                _acc -= frameMs;
                if (_frame + 1 < _state.Frames.Length) _frame++;
                else
                {
                    if (_state.Loop)
                    {
                        _frame = 0;
                    }
                    else
                    {
                        _finished = true;
                        break;
                    }
                }
            }
            if (_frame >= _state.Frames.Length) _frame = 0;
            return _state.Frames[_frame];
        }

        /// <summary>当前帧的资源文件名（不推进，用于重绘）。</summary>
        public string CurrentFrameFile()
        {
            if (_state == null || _state.Frames == null || _state.Frames.Length == 0) return null;
            if (_frame >= _state.Frames.Length) _frame = 0;
            return _state.Frames[_frame];
        }
    }
}
