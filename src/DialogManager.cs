/*
 * Static wrappers that send loading, error, success and confirmation dialogs to the
 * Acr.UserDialogs singleton, so callers need no instance. Error toasts and the one-argument
 * success toast close after 3000 milliseconds. The confirm call awaits the user's choice.
 */
using System;
using Acr.UserDialogs;
using System.Threading.Tasks;

namespace MELNOFEN
{
	public class DialogManager
	{
		public static void ShowLoading()
		{
			UserDialogs.Instance.ShowLoading(null,null);
		}

		public static void ShowLoading(string loadingMessage)
		{
			UserDialogs.Instance.ShowLoading(loadingMessage,null);
		}

		public static void HideLoading()
		{
			UserDialogs.Instance.HideLoading();
		}

		public static void ShowError(string errorMessage)
		{
			UserDialogs.Instance.ShowError(errorMessage,3000);
		}

		public static void ShowSuccess(string successMessage)
		{
			UserDialogs.Instance.ShowSuccess(successMessage,3000);
		}

		public static void ShowSuccess(string successMessage,int timeOut)
		{
			UserDialogs.Instance.ShowSuccess(successMessage,timeOut);
		}

		public static async Task<bool> ShowConfirm(string title,string message,string option1TRUE,string option2FALSE)
		{
			// The arguments are reordered because ConfirmAsync takes the message before the title;
			// it yields true when the first option is chosen.
			return await UserDialogs.Instance.ConfirmAsync (message, title, option1TRUE, option2FALSE);
		}
	}
}
