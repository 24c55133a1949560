/*
 * Service operations for Parameter records: batch deletion, creation from an id and a
 * ParameterComputer string, a DataReply by page number, a Listbooking page taken with start and
 * length, and creation from a CreateParamaterParam.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Common.ListObjects;
using LorveNo.Domain.DTO.Parameters;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Services
{
    public interface IParameterService
    {
        Parameter Create(Parameter parameter);

        Parameter Update(Parameter parameter);

        void Delete(long id);

        void DeleteParameters(List<Parameter> parameters);

        void CreateParameters(long id, string ParameterComputer);

        DataReply GetFromParameters(long id, int page);

        IList<Listbooking> GetListWaitList(int start, int length);

        void CreateNewParametersParam(CreateParamaterParam param);
    }

}
