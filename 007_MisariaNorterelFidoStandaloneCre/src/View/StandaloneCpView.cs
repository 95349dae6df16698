/*
 * Lays out the credential provider tile. The FieldId constants number nineteen fields, and
 * CreateView adds one field per index in the same order, from the tile image at 0 to the back link
 * at 18. Only fields 0 to 3 are created visible. The Cancel, password, PIN, recovery,
 * account-entry and update fields all start hidden, so the logon flow must reveal them later by
 * these indices. Labels are read from CpStrings at creation, so they use the culture in effect
 * when CreateView runs.
 */
using CredProvider.NET.Interop2;
using log4net;
using Misaria.NorteRel.Common.CredentialProvider.View;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.View
{
    /// <summary>
    /// Standalone CP Credential View（19フィールド構成）。
    /// </summary>
    public static class StandaloneCpView
    {
        /// <summary>
        /// Label of the title field at index 1. Unlike most labels, it is a fixed literal rather
        /// than a CpStrings resource.
        /// </summary>
        public const string TileTitle = "NorteRel® FIDO Logon Std.";

        // フィールドインデックス
        public const uint FieldIdTileImage = 0;
        public const uint FieldIdTitle = 1;
        public const uint FieldIdUsername = 2;
        public const uint FieldIdStatus = 3;
        /// <summary>
        /// Indices 4 and 9 both carry the Cancel label, so only the index tells these two links
        /// apart.
        /// </summary>
        public const uint FieldIdAction = 4;
        public const uint FieldIdPassword = 5;
        public const uint FieldIdSubmit = 6;
        public const uint FieldIdPinStatus = 7;
        public const uint FieldIdPin = 8;
        public const uint FieldIdPinCancel = 9;
        public const uint FieldIdRecoveryLink = 10;
        public const uint FieldIdRecoveryCancel = 11;
        /// <summary>ID入力フィールド</summary>
        public const uint FieldIdUserNameInput = 12;

        /// <summary>
        /// パスワード／PIN 更新フィールド。
        /// </summary>
        public const uint FieldIdNewPassword = 13;
        public const uint FieldIdConfirmPassword = 14;
        public const uint FieldIdNewPin = 15;
        public const uint FieldIdConfirmPin = 16;
        /// <summary>
        /// Created with an empty label, so it shows no text until other code sets it.
        /// </summary>
        public const uint FieldIdSignInTo = 17;
        public const uint FieldIdBackToAccount = 18;

        /// <summary>
        /// Create the standalone credential view with its 19 fields in their initial state.
        /// </summary>
        public static CredentialView CreateView()
        {
            var view = new CredentialView();
            view.Active = true;

            // Fields 0 to 2 show in both the tile list and the selected tile, and field 3 only in
            // the selected tile. Every later field starts CPFS_HIDDEN.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, "TileImage", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, TileTitle, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH);
            // Index 2 displays text with the UserName label, and the editable user name box
            // created at index 12 reuses the same label.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, Properties.CpStrings.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, Properties.CpStrings.FidoAuthStatus, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, Properties.CpStrings.Cancel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, Properties.CpStrings.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, Properties.CpStrings.SignIn, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, Properties.CpStrings.EnterFidoKeyPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // The PIN box label is the plain literal "PIN", not a resource string.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "PIN", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, Properties.CpStrings.Cancel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, Properties.CpStrings.LogonWithRecoveryCode, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, Properties.CpStrings.BackToNormalAuth, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // Field 12: ID入力
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, Properties.CpStrings.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // Fields 13-16: パスワード／PIN 更新
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, Properties.CpStrings.NewPassword, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, Properties.CpStrings.ConfirmNewPassword, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, Properties.CpStrings.NewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, Properties.CpStrings.ConfirmNewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // Field 17: サインイン先表示
            // Field 18: ID入力画面へ戻る
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, string.Empty, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // The final call yields index 18. Adding, removing or reordering any AddField call
            // requires the FieldId constants above to be changed to match.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, Properties.CpStrings.BackToAccountInput, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            return view;
        }

    }
}
