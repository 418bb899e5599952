/*
 * Holds immutable Tesla render-mode flags; GetRandom picks one of eight configurations.
 */
namespace Obdera.Models.Visualizations.Tesla
{
    public struct RenderState
    {
        public bool IsMoving { get; }
        public bool IsMirrored { get; }
        public float MirrorCount { get; }
        public bool IsMirrorMoving { get; }

        public RenderState(bool isMoving, bool isMirrored, float mirrorCount, bool isMirrorMoving)
        {
            IsMoving = isMoving;
            IsMirrored = isMirrored;
            MirrorCount = mirrorCount;
            IsMirrorMoving = isMirrorMoving;
        }

        public static RenderState GetRandom()
        {
            // Next(11) gives 0 to 10. Values 0 and 1 give a static mode without a mirror, 2 and 3
            // a moving mode without a mirror, and 4 and 5 moving with a 2-way mirror. Each of 6 to
            // 10 is a single outcome with mirror count 4 or 8 and fixed mirrors, or 2, 4 or 8 with
            // moving mirrors.
            var random = Common.Utilities.Random.Next(11);

            switch (random)
            {
                case 2:
                case 3:
                    return new RenderState(true, false, 2, false);
                case 4:
                case 5:
                    return new RenderState(true, true, 2, false);
                case 6:
                    return new RenderState(true, true, 4, false);
                case 7:
                    return new RenderState(true, true, 8, false);
                case 8:
                    return new RenderState(true, true, 2, true);
                case 9:
                    return new RenderState(true, true, 4, true);
                case 10:
                    return new RenderState(true, true, 8, true);
                default:
                    return new RenderState(false, false, 2, false);
            }
        }
    }
}
