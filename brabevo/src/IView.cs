namespace brabevo
{
    /// <summary>
    /// A sub-view of the cash-out popup, shown and hidden by CashOut.
    /// </summary>
    public interface IView
    {
        void Show(object param);
        void Hide();
    }
}
