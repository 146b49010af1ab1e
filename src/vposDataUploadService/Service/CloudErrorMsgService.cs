/*
 * Declares a service that first receives a callback for merged text and then processes batches of
 * upload responses.
 */
using EvmeTor.DataService.vposDataUploadService.Model.BO;
using System;
using System.Collections.Generic;

namespace EvmeTor.DataService.vposDataUploadService.Service
{
    public interface CloudErrorMsgService
    {
        void SetAfterMergeInfo(Func<string, bool> fnAfterMerge);

        void OnProcessUploadedResponses(List<UploadRespBo> items);
    }
}
