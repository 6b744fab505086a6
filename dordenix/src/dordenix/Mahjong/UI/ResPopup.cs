namespace dordenix.Mahjong.UI
{
    /// <summary>
    /// Continue-or-reset prompt for a saved board.
    /// </summary>
    public static class ResPopup
    {
        public static string ContinueOrReset { get; } = "ContinueOrReset";
    }
}
