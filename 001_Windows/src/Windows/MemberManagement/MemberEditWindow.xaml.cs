using System.Windows;
using BelvoVex.Models;
using Lanrenor;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.MemberManagement;

/// <summary>
///  회원 등록(빈 생성자)과 회원 정보 수정(MemberItem).
///  수정에서는 아이디를 바꿀 수 없고, 비밀번호는 입력했을 때만 바꾼다.
/// </summary>
public partial class MemberEditWindow : Window
{
    private readonly MemberItem? _item;

    private bool _isSaving;

    /// <summary>저장했으면 true (호출한 목록이 다시 읽는다).</summary>
    public bool isSaved { get; private set; }

    public MemberEditWindow()
    {
        InitializeComponent();
        Title = L.i["Member_AddTitle"];
        Loaded += (_, _) => txtLoginId.Focus();
    }

    public MemberEditWindow(MemberItem item)
    {
        InitializeComponent();
        _item = item;
        Title = L.i["Member_EditTitle"];
        txtLoginId.Text = item.loginId;
        txtLoginId.IsReadOnly = true;
        lblPassword.Text = L.i["Member_PasswordChange"];
        Permission.gate(lblPassword, "member.password");
        Permission.gate(pwBox, "member.password");
        txtName.Text = item.name;
        txtPhone.Text = item.phone;
        txtEmail.Text = item.email;
        Loaded += (_, _) => txtName.Focus();
    }

    private async void onSaveClick(object sender, RoutedEventArgs e)
    {
        if (_isSaving) return;

        string loginId = ClientAccount.normalizeLoginId(txtLoginId.Text);
        string pw = pwBox.Password.Trim();
        string name = txtName.Text;
        string phone = txtPhone.Text;
        string email = txtEmail.Text;

        if (loginId.Length == 0)
        {
            showError("Member_ErrorLoginIdRequired");
            return;
        }

        if (!ClientAccountService.validateProfile(ref name, ref phone, ref email))
        {
            showError("Member_ErrorProfileInvalid");
            return;
        }

        string pwHash = pw.Length == 0 ? "" : Lanrenor.ClientAccountCredential.hash(pw);

        _isSaving = true;
        btnSave.IsEnabled = false;
        try
        {
            if (_item == null)
            {
                ClientAccountResult check = await ClientAccountService.checkLoginIdAsync(loginId);
                if (check == ClientAccountResult.Duplicate)
                {
                    showError("Member_ErrorLoginIdDuplicate");
                    return;
                }
                if (check != ClientAccountResult.Ok)
                {
                    showError("Common_DbNotReady");
                    return;
                }

                ClientAccount created = await ClientAccount.insert(loginId, pwHash, name, phone, email, "", "");
                SystemLog.write(SystemLogAction.MemberSignup, loginId, null, null, null, created._id);
                wLogger.log("[Member] Added a member. (loginId=" + loginId + ")");
            }
            else
            {
                await ClientAccount.updateProfile(_item._id, name, phone, email, pwHash);
                SystemLog.write(SystemLogAction.MemberEdit, _item.loginId, null, null, null, _item._id);
                if (pwHash.Length > 0) SystemLog.write(SystemLogAction.MemberPasswordReset, _item.loginId, null, null, null, _item._id);
                wLogger.log("[Member] Edited a member. (loginId=" + _item.loginId + ", password=" + (pwHash.Length > 0) + ")");
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Member] Failed to save a member. (loginId=" + loginId + ")");
            showError("Member_SaveFailed");
            return;
        }
        finally
        {
            _isSaving = false;
            btnSave.IsEnabled = true;
        }

        isSaved = true;
        Close();
    }

    private void showError(string key)
    {
        errorText.Text = L.i[key];
        errorText.Visibility = Visibility.Visible;
    }
}
