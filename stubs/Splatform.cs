// Stand-in for Splatform, the game's platform layer: a user id written as "Platform_Id".
namespace Splatform
{
    public readonly struct PlatformUserID
    {
        public static readonly PlatformUserID None = default;

        private readonly string value;

        private PlatformUserID(string value)
        {
            this.value = value;
        }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            int separator = text?.IndexOf('_') ?? -1;
            bool parsed = separator > 0 && separator < text.Length - 1;
            id = parsed ? new PlatformUserID(text) : None;
            return parsed;
        }

        public override string ToString()
        {
            return value ?? "None";
        }
    }
}
