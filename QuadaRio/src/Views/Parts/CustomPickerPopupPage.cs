/*
 * Page that catches the hardware back press and runs an optional action set by the caller instead
 * of going back.
 */
using System;
using Xamarin.Forms;

namespace QuadaRio.Views.Parts
{
    /// <summary>
    /// ポップアップページ(ピッカー用)
    /// </summary>
    public class CustomPickerPopupPage : ContentPage
    {
        public Action BackButtonAction { get; set; }

        /// <summary>
        /// Androidハードウェアバックボタン押下
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.BackButtonAction?.Invoke();
            // Returning true consumes the press, so the page stays open even when no action is
            // set.
            return true;
        }
    }
}
