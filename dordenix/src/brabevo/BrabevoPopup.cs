using BizzyBeeGames;

namespace brabevo
{
    /// <summary>
    /// Lets PopupManager show a brabevo popup: the BasePopup on the same object gets the shown
    /// data, closes this popup through OnHide, and hears OnHiding when it closes.
    /// </summary>
    public class BrabevoPopup : Popup
    {
        private BasePopup basePopup;

        public override void OnShowing(object inData)
        {
            base.OnShowing(inData);
            if (basePopup == null)
            {
                basePopup = GetComponent<BasePopup>();
                basePopup.OnHide = cancelled => Hide(cancelled);
            }
            basePopup.OnShowing(inData);
        }

        public override void OnHiding()
        {
            base.OnHiding();
            basePopup.OnHiding();
        }
    }
}
