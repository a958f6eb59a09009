using System;
using System.Windows;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Windows
{
	// 스태프가 로그인한 채로 관리자 계정으로 올라가는 창.
	// 관리자 비밀번호가 맞으면 account 에 관리자 계정을 담고 DialogResult = true 로 닫힌다.
	public partial class AdminLoginWindow : Window
	{
		public Account account { get; private set; }

		public AdminLoginWindow()
		{
			InitializeComponent();
			Loaded += (_, _) => pwBox.Focus();
		}

		async void onLoginClick(object sender, RoutedEventArgs e)
		{
			string pw = pwBox.Password.Trim();
			if(pw.Length == 0)
			{
				showError("Login_ErrorIdPwRequired");
				return;
			}

			btnLogin.IsEnabled = false;
			try
			{
				Account admin = await Account.verifyAsync(Permission.adminId, pw);
				if(admin == null)
				{
					showError("Login_ErrorInvalid");
					return;
				}
				account = admin;
			}
			catch(Exception ex)
			{
				wLogger.log(ex, "[Main] Admin login failed. (DB error)");
				showError("Login_ErrorDbFailed");
				return;
			}
			finally
			{
				btnLogin.IsEnabled = true;
			}
			DialogResult = true;
		}

		void showError(string key)
		{
			errorText.Text = L.i[key];
			errorText.Visibility = Visibility.Visible;
		}

		void onPasswordChanged(object sender, RoutedEventArgs e)
		{
			errorText.Visibility = Visibility.Collapsed;
		}
	}
}
