/*
 * Fixed lines the pet says from more than one place, kept together so their wording stays the same.
 */
namespace GuluPet.Core
{
    public static class Strings
    {
        public static class App
        {
            public const string FolderMissing = "这个文件夹找不到了，可能被移走或删掉了。";
            public const string OrganizeFailed = "整理桌面时出了点问题，稍后再试试吧。";
            public const string UndoNothing = "没有可以撤回的整理记录呢。";
        }

        public static class Pet
        {
            public const string StashFailed = "文件没能放进文件箱，稍后再试试吧。";
        }
    }
}
