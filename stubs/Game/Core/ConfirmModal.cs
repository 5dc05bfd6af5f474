// Stand-in for the game's ConfirmModal (the yes/no and information dialog) (the game is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class ConfirmModal : MonoBehaviour
    {
        // Ids the player ticked "Don't show again" for; such a dialog answers itself at once.
        private static readonly HashSet<string> Dismissed = new();

        public Label iconLabel;
        public Label textLabel;
        public BaseButton yesButton;
        public BaseButton noButton;
        public BaseButton okButton;
        public Toggle dontShowAgain;

        private Il2CppSystem.Action _onYes;
        private Il2CppSystem.Action _onNo;
        private string _dontShowAgainId;

        public bool Opened { get; private set; }

        // Stand-in only: a new host run starts with no dialog dismissed.
        internal static void ForgetDismissed() => Dismissed.Clear();

        private void Awake()
        {
            if (yesButton != null) yesButton.onClick = new Il2CppSystem.Action(Yes);
            if (noButton != null) noButton.onClick = new Il2CppSystem.Action(No);
            if (okButton != null) okButton.onClick = new Il2CppSystem.Action(Yes);
        }

        public void OpenConfirm(StructuredText icon, StructuredText text, Il2CppSystem.Action onNo, Il2CppSystem.Action onYes, string dontShowAgainId)
        {
            Show(icon, text, onNo, onYes, dontShowAgainId, true);
        }

        public void OpenInformation(StructuredText icon, StructuredText text, Il2CppSystem.Action onClose, string dontShowAgainId)
        {
            Show(icon, text, onClose, onClose, dontShowAgainId, false);
        }

        private void Show(StructuredText icon, StructuredText text, Il2CppSystem.Action onNo, Il2CppSystem.Action onYes, string id, bool confirm)
        {
            // One dialog at a time: a new request replaces the one shown, whose answer is dropped.
            if (!string.IsNullOrEmpty(id) && Dismissed.Contains(id))
            {
                onYes?.Invoke();
                return;
            }
            _onYes = onYes;
            _onNo = onNo;
            _dontShowAgainId = id;
            if (iconLabel != null) iconLabel.Text = icon ?? StructuredText.EMPTY;
            if (textLabel != null) textLabel.Text = text ?? StructuredText.EMPTY;
            if (yesButton != null) yesButton.gameObject.SetActive(confirm);
            if (noButton != null) noButton.gameObject.SetActive(confirm);
            if (okButton != null) okButton.gameObject.SetActive(!confirm);
            if (dontShowAgain != null)
            {
                // The toggle sits in its row with its label; the whole row shows only for an id.
                dontShowAgain.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(id));
                dontShowAgain.Value = false;
            }
            Open();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            Opened = true;
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            Opened = false;
            gameObject.SetActive(false);
        }

        private void Yes() => Answer(_onYes, true);

        private void No() => Answer(_onNo, false);

        private void Answer(Il2CppSystem.Action callback, bool yes)
        {
            if (!Opened) return;
            if (yes && dontShowAgain != null && dontShowAgain.Value && !string.IsNullOrEmpty(_dontShowAgainId))
                Dismissed.Add(_dontShowAgainId);
            _onYes = null;
            _onNo = null;
            _dontShowAgainId = null;
            Close();
            callback?.Invoke();
        }
    }
}
