/*
 * Nine orchestrator actions numbered 0 to 8 in declaration order, with RunAll as the default 0.
 */
namespace NODE.Core.Enums.Web;

public enum OrchestratorAction
{
    RunAll,
    RunWithoutProfile,
    LinkMetaData,
    GetAndProcessImages,
    ProcessUploadedImage,        
    GenerateProfileFromMetaData,
    GenerateProfileFromPlugin,
    RunWithProfileMapper,
    RunParameterUniqueIdUpdate,
}
