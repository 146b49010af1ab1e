/*
 * Turns a batch of upload responses into a JSON array. It logs the array and passes it to the
 * callback registered through SetAfterMergeInfo.
 */
using EvmeTor.DataService.vposDataUploadService.Model.BO;
using EvmeTor.Market.Common.Util;
using System;
using System.Collections.Generic;

namespace EvmeTor.DataService.vposDataUploadService.Service.Impl
{
    public class CloudErrorMsgServiceImpl : CloudErrorMsgService
    {
        private const string TAG = "CloudErrorMsgService";
        private Func<string, bool> fnAfterMerge;

        public void SetAfterMergeInfo(Func<string, bool> fnAfterMerge)
        {
            this.fnAfterMerge = fnAfterMerge;
        }

        /// <summary>
        /// Merges a batch of upload responses into one JSON text and hands it on.
        /// </summary>
        public void OnProcessUploadedResponses(List<UploadRespBo> items)
        {
            // A list of two items gives "[{...},{...}]", an empty list gives "[]", and a null list
            // gives "null"; each is logged and passed on.
            var json = JSON.ToJSONString(items);
            Log.i(TAG, "Upload responses: " + json);
            // Without a registered callback the batch is only logged.
            fnAfterMerge?.Invoke(json);
        }
    }
}
