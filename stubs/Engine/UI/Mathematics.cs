// Stand-in for Unity.Mathematics (only float2); Unity is not available here.
namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"float2({x}f, {y}f)";
    }
}
