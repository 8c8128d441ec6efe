/*
 * Declares the native LiteRT calls that the managed runtime makes, with native objects held as
 * nint handles. Engine settings feed EngineCreate, and the engine then yields sessions and
 * conversations and does tokenizing. Each kind of handle has a matching Delete call. Generation
 * streams chunk handles to a managed callback, and the StreamChunk methods read them. The
 * interface is IDisposable, so the loaded native library is tied to its lifetime.
 */
using System.Runtime.InteropServices;

namespace Dramenex.LiteRt.Native;

/// <summary>
/// Gets the callbackData given to the stream call, plus a chunk handle to read with the StreamChunk
/// methods.
/// </summary>
internal delegate void NativeLiteRtStreamCallback(nint callbackData, nint chunk);

internal interface INativeLiteRtApi : IDisposable
{
    string LibraryPath { get; }

    nint LoadedFileCreate(nint modelPath);
    void LoadedFileDelete(nint loadedFile);
    int LoadedFileModelType(nint loadedFile);
    uint LoadedFileMaxContextTokens(nint loadedFile);
    /// <summary>
    /// The I1 marshalling reads the native result as a one-byte boolean.
    /// </summary>
    [return: MarshalAs(UnmanagedType.I1)]
    bool LoadedFileIsDynamicContext(nint loadedFile);
    [return: MarshalAs(UnmanagedType.I1)]
    bool LoadedFileSupportsFunctionCalling(nint loadedFile);

    nint EngineSettingsCreate(nint modelPath, nint backend, nint visionBackend, nint audioBackend);
    void EngineSettingsDelete(nint settings);
    void EngineSettingsSetMaxNumTokens(nint settings, int maxNumTokens);

    nint EngineCreate(nint settings);
    void EngineDelete(nint engine);

    nint SessionConfigCreate();
    void SessionConfigDelete(nint config);
    void SessionConfigSetMaxOutputTokens(nint config, int maxOutputTokens);
    /// <summary>
    /// The I1 attribute passes the flag to native code as a single byte.
    /// </summary>
    void SessionConfigSetApplyPromptTemplate(nint config, [MarshalAs(UnmanagedType.I1)] bool applyPromptTemplate);

    nint EngineCreateSession(nint engine, nint config);
    void SessionDelete(nint session);
    void SessionCancelProcess(nint session);

    nint InputDataCreate(int type, nint data, nuint size);
    void InputDataDelete(nint inputData);

    /// <summary>
    /// Returns an int status. The callback delegate must stay referenced while native code can
    /// still call it, or the garbage collector may reclaim it.
    /// </summary>
    int SessionGenerateContentStream(
        nint session,
        nint inputs,
        nuint numInputs,
        NativeLiteRtStreamCallback callback,
        nint callbackData);

    /// <summary>
    /// The name of utf8Text shows that text for tokenizing goes in as UTF-8 bytes, not as a managed
    /// string.
    /// </summary>
    nint EngineTokenize(nint engine, nint utf8Text);
    void TokenizeResultDelete(nint result);
    nuint TokenizeResultGetNumTokens(nint result);

    string StreamChunkGetText(nint chunk);
    string StreamChunkGetError(nint chunk);
    [return: MarshalAs(UnmanagedType.I1)]
    bool StreamChunkIsFinal(nint chunk);

    nint ConversationConfigCreate();
    void ConversationConfigSetSessionConfig(nint config, nint sessionConfig);
    void ConversationConfigSetSystemMessage(nint config, nint systemMessageJson);
    void ConversationConfigSetTools(nint config, nint toolsJson);
    void ConversationConfigSetMessages(nint config, nint messagesJson);
    void ConversationConfigSetExtraContext(nint config, nint extraContextJson);
    void ConversationConfigDelete(nint config);

    nint ConversationCreate(nint engine, nint config);
    nint ConversationClone(nint conversation);
    void ConversationDelete(nint conversation);
    int ConversationSendMessageStream(
        nint conversation,
        nint messageJson,
        nint extraContext,
        nint optionalArgs,
        NativeLiteRtStreamCallback callback,
        nint callbackData);
    /// <summary>
    /// Unlike the StreamChunk getters, the render methods return a raw native pointer rather than a
    /// managed string.
    /// </summary>
    nint ConversationRenderMessageToString(nint conversation, nint messageJson);
    nint ConversationRenderPrefaceToString(nint conversation);
    void ConversationCancelProcess(nint conversation);

    /// <summary>
    /// Optional args fill the optionalArgs pointer of ConversationSendMessageStream; the only
    /// setting exposed here is the max output token count.
    /// </summary>
    nint ConversationOptionalArgsCreate();
    void ConversationOptionalArgsSetMaxOutputTokens(nint optionalArgs, int maxOutputTokens);
    void ConversationOptionalArgsDelete(nint optionalArgs);
}
