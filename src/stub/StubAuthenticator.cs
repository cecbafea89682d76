/*
 * Simulates a login on a thread-pool task: logs the login name, sleeps WaitOnLogin milliseconds,
 * then fails with a BoxException carrying ErrorOnLogin when that is set.
 */
using com.gallavik.csbox.box;
using com.gallavik.csbox.logger;
using System.Threading;
using System.Threading.Tasks;

namespace com.gallavik.csbox.stub
{
	class StubAuthenticator : IBoxAuthenticator
	{
		private static Logger log = Logger.getLogger ("com.gallavik.csbox.stub.StubAuthenticator");

		public string ErrorOnLogin { get; set; }
		public int    WaitOnLogin { get; set;	}

		public async Task loginAsync(BoxAuthParam param)
		{
			await Task.Run (() => {
				log.info ("login begin loginName={0}", param.loginName);
				Thread.Sleep (WaitOnLogin);
				log.info ("login end");
				if (ErrorOnLogin != null) {
					throw new BoxException (ErrorOnLogin);
				}
			});
		}
		
	}
	
}
