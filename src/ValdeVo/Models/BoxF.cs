namespace ValdeVo.Models
{
    public readonly record struct BoxF(float Left, float Top, float Width, float Height)
    {
        public static BoxF FromRect(float left, float top, float width, float height) => new(left, top, width, height);
    }
}
