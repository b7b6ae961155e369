// The WebClient of the resumable upload's status request. Google answers it with 308 and a Range but no Location:
// .NET Framework hands that to the caller as a WebException carrying the answer, which the uploader reads. Mono would
// follow 308 as a redirect and lose the answer; here the answer is kept and given as .NET Framework gives it.
using System;
using System.Net;

namespace DriveUploads
{
	class NoRedirectWebClient : WebClient
	{
		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			if (request is HttpWebRequest)
				((HttpWebRequest)request).AllowAutoRedirect = false;
			return request;
		}

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			WebResponse response = base.GetWebResponse(request);
			if (response is HttpWebResponse && (int)((HttpWebResponse)response).StatusCode == 308)
				throw new WebException("The remote server returned an error: (308) Resume Incomplete.", null, WebExceptionStatus.ProtocolError, response);
			return response;
		}
	}
}
