/*
 * Defines row models for the user and device lists, whose display properties are recomputed from
 * the raw fields on each read, plus a base class for view models that raises change notifications.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// ユーザー一覧の行ビューモデル。
    /// </summary>
    public class UserItem
    {
        /// <summary>SID（主キー）。</summary>
        public string Sid { get; set; }

        /// <summary>ユーザー名。</summary>
        public string UserName { get; set; }

        /// <summary>FIDO 資格情報を保有しているか。</summary>
        public bool HasFidoCredential { get; set; }

        /// <summary>孤立したユーザーか。</summary>
        public bool IsOrphaned { get; set; }

        /// <summary>SID から名前の解決に失敗したか。</summary>
        public bool IsNameUnresolved { get; set; }

        /// <summary>表示用の FIDO 登録状況ラベル。</summary>
        public string FidoStatus =>
            HasFidoCredential
                ? Properties.AdminStrings.FidoStatusYes
                : Properties.AdminStrings.FidoStatusNo;
    }

    /// <summary>
    /// デバイス一覧の行ビューモデル。
    /// </summary>
    public class DeviceItem
    {
        /// <summary>資格情報 ID。</summary>
        public string CredentialId { get; set; }

        /// <summary>デバイスの表示名。</summary>
        public string DeviceName { get; set; }

        /// <summary>AAGUID。</summary>
        public string Aaguid { get; set; }

        /// <summary>サインカウンター。</summary>
        public int SignCount { get; set; }

        /// <summary>登録日時。</summary>
        public DateTime RegisteredAt { get; set; }

        /// <summary>登録経路（生値）。</summary>
        public string RegisteredBy { get; set; }

        /// <summary>登録経路の表示語。</summary>
        public string RegisteredVia =>
            Helpers.RegisteredByLabels.ToLabel(RegisteredBy);
    }

    /// <summary>
    /// INotifyPropertyChanged を実装する基底 ViewModel。
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティを更新し、変更があった場合に通知する。
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Compares with object.Equals, so value types are boxed and reference types use their
            // own Equals; two nulls count as equal, and no event is raised when the value is
            // unchanged.
            if (Equals(field, value))
            {
                return;
            }

            // The field is assigned before the event is raised, so handlers that read the property
            // see the new value; propertyName defaults to the calling property's name through
            // CallerMemberName.
            field = value;
            // The null-conditional invoke reads the handler once, so nothing is raised when no one
            // subscribes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 指定プロパティの変更を明示的に通知する。
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // Raises a notification without assigning a field, for cases such as a computed
            // property whose value depends on another property that changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
