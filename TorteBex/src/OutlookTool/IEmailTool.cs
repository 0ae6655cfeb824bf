/*
 * Declares an email tool contract whose two queries both return strings.
 */
using System;

namespace TorteBex.OutlookTool
{
	public interface IEmailTool
	{
		
		String email_roundtrip_total_size();
		String email_folder_message_count(String inFolderName);
	}
}
