/*
 * Loads the LiteRT-LM native shared library and exposes its C functions as instance methods. Load
 * chooses between an explicit path and a search of packaged locations beside the application.
 * LoadFromPath checks CPU support, registers a dependency directory, loads the library and wraps
 * the handle together with that directory in a SafeNativeLibraryHandle. The constructor then
 * resolves every export up front, so a library missing any function fails while loading rather
 * than at its first call. Public methods pass raw pointers straight to the bound delegates; only
 * the stream-chunk string getters convert their results into managed strings.
 */
using System.Runtime.InteropServices;

namespace Dramenex.LiteRt.Native;

internal sealed class NativeLiteRtApi : INativeLiteRtApi
{
    /// <summary>
    /// Used only in error messages; nothing here compares it against the loaded library.
    /// </summary>
    private const string PinnedVersion = "v0.18.0";

    /// <summary>
    /// Static and shared by every instance. It holds one extra load handle per path, keyed by
    /// ordinal comparison, so two spellings of the same file make two entries. No code in this
    /// class removes or frees these handles, so on Linux the library stays loaded after an instance
    /// is disposed. Access is guarded by locking on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, nint> LinuxProcessLibraries = new(StringComparer.Ordinal);
    /// <summary>
    /// Owns the library handle and the dependency directory. The bound delegates point into this
    /// library's code, so it must outlive every call made through them.
    /// </summary>
    private readonly SafeNativeLibraryHandle _library;
    /// <summary>
    /// Each delegate field holds a function pointer resolved from _library by Bind; all of them are
    /// assigned once, in the constructor.
    /// </summary>
    private readonly LoadedFileCreateDelegate _loadedFileCreate;
    private readonly LoadedFileDeleteDelegate _loadedFileDelete;
    private readonly LoadedFileModelTypeDelegate _loadedFileModelType;
    private readonly LoadedFileMaxContextTokensDelegate _loadedFileMaxContextTokens;
    private readonly LoadedFileIsDynamicContextDelegate _loadedFileIsDynamicContext;
    private readonly LoadedFileSupportsFunctionCallingDelegate _loadedFileSupportsFunctionCalling;
    private readonly EngineSettingsCreateDelegate _engineSettingsCreate;
    private readonly EngineSettingsDeleteDelegate _engineSettingsDelete;
    private readonly EngineSettingsSetMaxNumTokensDelegate _engineSettingsSetMaxNumTokens;
    private readonly EngineCreateDelegate _engineCreate;
    private readonly EngineDeleteDelegate _engineDelete;
    private readonly SessionConfigCreateDelegate _sessionConfigCreate;
    private readonly SessionConfigDeleteDelegate _sessionConfigDelete;
    private readonly SessionConfigSetMaxOutputTokensDelegate _sessionConfigSetMaxOutputTokens;
    private readonly SessionConfigSetApplyPromptTemplateDelegate _sessionConfigSetApplyPromptTemplate;
    private readonly EngineCreateSessionDelegate _engineCreateSession;
    private readonly SessionDeleteDelegate _sessionDelete;
    private readonly SessionCancelProcessDelegate _sessionCancelProcess;
    private readonly InputDataCreateDelegate _inputDataCreate;
    private readonly InputDataDeleteDelegate _inputDataDelete;
    private readonly SessionGenerateContentStreamDelegate _sessionGenerateContentStream;
    private readonly EngineTokenizeDelegate _engineTokenize;
    private readonly TokenizeResultDeleteDelegate _tokenizeResultDelete;
    private readonly TokenizeResultGetNumTokensDelegate _tokenizeResultGetNumTokens;
    private readonly StreamChunkGetTextDelegate _streamChunkGetText;
    private readonly StreamChunkGetErrorDelegate _streamChunkGetError;
    private readonly StreamChunkIsFinalDelegate _streamChunkIsFinal;
    private readonly ConversationConfigCreateDelegate _conversationConfigCreate;
    private readonly ConversationConfigSetSessionConfigDelegate _conversationConfigSetSessionConfig;
    private readonly ConversationConfigSetSystemMessageDelegate _conversationConfigSetSystemMessage;
    private readonly ConversationConfigSetToolsDelegate _conversationConfigSetTools;
    private readonly ConversationConfigSetMessagesDelegate _conversationConfigSetMessages;
    private readonly ConversationConfigSetExtraContextDelegate _conversationConfigSetExtraContext;
    private readonly ConversationConfigDeleteDelegate _conversationConfigDelete;
    private readonly ConversationCreateDelegate _conversationCreate;
    private readonly ConversationCloneDelegate _conversationClone;
    private readonly ConversationDeleteDelegate _conversationDelete;
    private readonly ConversationSendMessageStreamDelegate _conversationSendMessageStream;
    private readonly ConversationRenderMessageToStringDelegate _conversationRenderMessageToString;
    private readonly ConversationRenderPrefaceToStringDelegate _conversationRenderPrefaceToString;
    private readonly ConversationCancelProcessDelegate _conversationCancelProcess;
    private readonly ConversationOptionalArgsCreateDelegate _conversationOptionalArgsCreate;
    private readonly ConversationOptionalArgsSetMaxOutputTokensDelegate _conversationOptionalArgsSetMaxOutputTokens;
    private readonly ConversationOptionalArgsDeleteDelegate _conversationOptionalArgsDelete;

    /// <summary>
    /// LibraryPath is set before any Bind call because Bind puts it into its error message. If any
    /// export is missing, Bind throws out of this constructor, and LoadFromPath's catch disposes
    /// the handle.
    /// </summary>
    private NativeLiteRtApi(string libraryPath, SafeNativeLibraryHandle library)
    {
        LibraryPath = libraryPath;
        _library = library;

        // Binding order has no effect, but every export must resolve for construction to succeed.
        _loadedFileCreate = Bind<LoadedFileCreateDelegate>("litert_lm_loaded_file_create");
        _loadedFileDelete = Bind<LoadedFileDeleteDelegate>("litert_lm_loaded_file_delete");
        _loadedFileModelType = Bind<LoadedFileModelTypeDelegate>("litert_lm_loaded_file_model_type");
        _loadedFileMaxContextTokens = Bind<LoadedFileMaxContextTokensDelegate>("litert_lm_loaded_file_max_context_tokens");
        _loadedFileIsDynamicContext = Bind<LoadedFileIsDynamicContextDelegate>("litert_lm_loaded_file_is_dynamic_context");
        _loadedFileSupportsFunctionCalling = Bind<LoadedFileSupportsFunctionCallingDelegate>("litert_lm_loaded_file_supports_function_calling");

        _engineSettingsCreate = Bind<EngineSettingsCreateDelegate>("litert_lm_engine_settings_create");
        _engineSettingsDelete = Bind<EngineSettingsDeleteDelegate>("litert_lm_engine_settings_delete");
        _engineSettingsSetMaxNumTokens = Bind<EngineSettingsSetMaxNumTokensDelegate>("litert_lm_engine_settings_set_max_num_tokens");
        _engineCreate = Bind<EngineCreateDelegate>("litert_lm_engine_create");
        _engineDelete = Bind<EngineDeleteDelegate>("litert_lm_engine_delete");

        _sessionConfigCreate = Bind<SessionConfigCreateDelegate>("litert_lm_session_config_create");
        _sessionConfigDelete = Bind<SessionConfigDeleteDelegate>("litert_lm_session_config_delete");
        _sessionConfigSetMaxOutputTokens = Bind<SessionConfigSetMaxOutputTokensDelegate>("litert_lm_session_config_set_max_output_tokens");
        _sessionConfigSetApplyPromptTemplate = Bind<SessionConfigSetApplyPromptTemplateDelegate>("litert_lm_session_config_set_apply_prompt_template");
        _engineCreateSession = Bind<EngineCreateSessionDelegate>("litert_lm_engine_create_session");
        _sessionDelete = Bind<SessionDeleteDelegate>("litert_lm_session_delete");
        _sessionCancelProcess = Bind<SessionCancelProcessDelegate>("litert_lm_session_cancel_process");
        _inputDataCreate = Bind<InputDataCreateDelegate>("litert_lm_input_data_create");
        _inputDataDelete = Bind<InputDataDeleteDelegate>("litert_lm_input_data_delete");
        _sessionGenerateContentStream = Bind<SessionGenerateContentStreamDelegate>("litert_lm_session_generate_content_stream");

        _engineTokenize = Bind<EngineTokenizeDelegate>("litert_lm_engine_tokenize");
        _tokenizeResultDelete = Bind<TokenizeResultDeleteDelegate>("litert_lm_tokenize_result_delete");
        _tokenizeResultGetNumTokens = Bind<TokenizeResultGetNumTokensDelegate>("litert_lm_tokenize_result_get_num_tokens");

        _streamChunkGetText = Bind<StreamChunkGetTextDelegate>("litert_lm_stream_chunk_get_text");
        _streamChunkGetError = Bind<StreamChunkGetErrorDelegate>("litert_lm_stream_chunk_get_error");
        _streamChunkIsFinal = Bind<StreamChunkIsFinalDelegate>("litert_lm_stream_chunk_is_final");

        _conversationConfigCreate = Bind<ConversationConfigCreateDelegate>("litert_lm_conversation_config_create");
        _conversationConfigSetSessionConfig = Bind<ConversationConfigSetSessionConfigDelegate>("litert_lm_conversation_config_set_session_config");
        _conversationConfigSetSystemMessage = Bind<ConversationConfigSetSystemMessageDelegate>("litert_lm_conversation_config_set_system_message");
        _conversationConfigSetTools = Bind<ConversationConfigSetToolsDelegate>("litert_lm_conversation_config_set_tools");
        _conversationConfigSetMessages = Bind<ConversationConfigSetMessagesDelegate>("litert_lm_conversation_config_set_messages");
        _conversationConfigSetExtraContext = Bind<ConversationConfigSetExtraContextDelegate>("litert_lm_conversation_config_set_extra_context");
        _conversationConfigDelete = Bind<ConversationConfigDeleteDelegate>("litert_lm_conversation_config_delete");

        _conversationCreate = Bind<ConversationCreateDelegate>("litert_lm_conversation_create");
        _conversationClone = Bind<ConversationCloneDelegate>("litert_lm_conversation_clone");
        _conversationDelete = Bind<ConversationDeleteDelegate>("litert_lm_conversation_delete");
        _conversationSendMessageStream = Bind<ConversationSendMessageStreamDelegate>("litert_lm_conversation_send_message_stream");
        _conversationRenderMessageToString = Bind<ConversationRenderMessageToStringDelegate>("litert_lm_conversation_render_message_to_string");
        _conversationRenderPrefaceToString = Bind<ConversationRenderPrefaceToStringDelegate>("litert_lm_conversation_render_preface_to_string");
        _conversationCancelProcess = Bind<ConversationCancelProcessDelegate>("litert_lm_conversation_cancel_process");

        _conversationOptionalArgsCreate = Bind<ConversationOptionalArgsCreateDelegate>("litert_lm_conversation_optional_args_create");
        _conversationOptionalArgsSetMaxOutputTokens = Bind<ConversationOptionalArgsSetMaxOutputTokensDelegate>("litert_lm_conversation_optional_args_set_max_output_tokens");
        _conversationOptionalArgsDelete = Bind<ConversationOptionalArgsDeleteDelegate>("litert_lm_conversation_optional_args_delete");
    }

    /// <summary>
    /// Holds the path actually loaded: a full path from Load, or one of the packaged candidate
    /// paths.
    /// </summary>
    public string LibraryPath { get; }

    /// <summary>
    /// The caller supplies an already-marshaled native string pointer. The returned handle is the
    /// value the other LoadedFile* methods take.
    /// </summary>
    public nint LoadedFileCreate(nint modelPath) => _loadedFileCreate(modelPath);

    public void LoadedFileDelete(nint loadedFile) => _loadedFileDelete(loadedFile);

    /// <summary>
    /// The native integer is returned as is, with no mapping to any managed type here.
    /// </summary>
    public int LoadedFileModelType(nint loadedFile) => _loadedFileModelType(loadedFile);

    public uint LoadedFileMaxContextTokens(nint loadedFile) => _loadedFileMaxContextTokens(loadedFile);

    /// <summary>
    /// The bool results of these two methods are read as one byte, because their delegate types
    /// carry the I1 return attribute.
    /// </summary>
    public bool LoadedFileIsDynamicContext(nint loadedFile) => _loadedFileIsDynamicContext(loadedFile);

    public bool LoadedFileSupportsFunctionCalling(nint loadedFile) => _loadedFileSupportsFunctionCalling(loadedFile);

    /// <summary>
    /// Releases only _library and the dependency directory it owns. On Linux, the extra handle kept
    /// in LinuxProcessLibraries still holds a reference to the same library.
    /// </summary>
    public void Dispose() => _library.Dispose();

    /// <summary>
    /// A null options object, or a null, empty or whitespace LibraryPath, falls back to the
    /// packaged search. Any other path is made absolute against the current directory: for example,
    /// "lib/libLiteRtLm.so" with a current directory of /app becomes /app/lib/libLiteRtLm.so.
    /// </summary>
    public static NativeLiteRtApi Load(NativeLiteRtOptions? options = null)
    {
        var explicitPath = options?.LibraryPath;
        return string.IsNullOrWhiteSpace(explicitPath)
            ? LoadPackaged()
            : LoadFromPath(Path.GetFullPath(explicitPath));
    }

    /// <summary>
    /// Tries each candidate in order and returns the first that loads. NativeLiteRtException
    /// messages already name the path, so they are kept as they are. The three listed system
    /// exceptions are prefixed with the candidate path. Any other exception ends the search at
    /// once. On an unsupported platform there are no candidates, so the exception below is thrown
    /// with an empty list.
    /// </summary>
    public static NativeLiteRtApi LoadPackaged()
    {
        var failures = new List<string>();
        foreach (var candidate in GetPackagedCandidates())
        {
            try
            {
                return LoadFromPath(candidate);
            }
            catch (NativeLiteRtException exception)
            {
                failures.Add(exception.Message);
            }
            catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or FileNotFoundException)
            {
                failures.Add($"{candidate}: {exception.Message}");
            }
        }

        // Each failure becomes its own indented "  - " line after "Searched:".
        var searched = string.Join(Environment.NewLine, failures.Select(static failure => $"  - {failure}"));
        throw new NativeLiteRtException(
            $"LiteRT-LM {PinnedVersion} was not available in the application output. " +
            $"Restore the pinned LiteRtLmSharp.runtime package for this OS and architecture and preserve its native assets when deploying. Searched:{Environment.NewLine}{searched}");
    }

    /// <summary>
    /// A rooted path that does not exist fails early with a clear message. A path that is not
    /// rooted skips the existence check and is left to NativeLibrary.Load's own probing.
    /// </summary>
    private static NativeLiteRtApi LoadFromPath(string path)
    {
        // Runs first, so an unsupported CPU is rejected before any native code is loaded.
        EnsureRuntimeInstructionSetSupport(path);

        if (Path.IsPathRooted(path) && !File.Exists(path))
            throw new NativeLiteRtException($"LiteRT-LM {PinnedVersion} native library was not found at '{path}'. Install the matching native runtime or correct NativeLiteRtOptions.LibraryPath.", path);

        nint handle;
        // Registered before the library is loaded so that its dependencies can be found through
        // UseDllDirectoryForDependencies. The catch disposes it when loading fails. It may still
        // be null there if AddForLibrary itself threw. On success, SafeNativeLibraryHandle takes
        // ownership of it.
        SafeDllDirectoryHandle? dependencyDirectory = null;
        try
        {
            dependencyDirectory = SafeDllDirectoryHandle.AddForLibrary(path);
            handle = LoadLibrary(path);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException or FileLoadException)
        {
            dependencyDirectory?.Dispose();
            throw new NativeLiteRtException(
                $"LiteRT-LM {PinnedVersion} library '{path}' could not be loaded. Check the binary architecture and install all matching LiteRT and accelerator dependencies.",
                path,
                null,
                exception);
        }

        // From this point safeHandle owns both the handle and the directory, so every later
        // failure disposes it once and then rethrows.
        var safeHandle = new SafeNativeLibraryHandle(handle, dependencyDirectory);
        try
        {
            // Loads the same path a second time and stores that handle, but only when the path has
            // no entry yet. The lock makes the check and the add one step across threads. If this
            // second load throws, the exception is not wrapped: the catch below disposes
            // safeHandle and rethrows it as is.
            if (OperatingSystem.IsLinux())
                lock (LinuxProcessLibraries)
                    if (!LinuxProcessLibraries.ContainsKey(path))
                        LinuxProcessLibraries.Add(path, LoadLibrary(path));

            // The constructor binds all exports here; a missing export throws and is handled by
            // the catch below.
            return new NativeLiteRtApi(path, safeHandle);
        }
        catch
        {
            safeHandle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Used for both the main load and the extra Linux load. The flags control how dependencies are
    /// resolved, so the directory registered by SafeDllDirectoryHandle takes part. The assembly
    /// argument only matters for probing names that are not absolute.
    /// </summary>
    private static nint LoadLibrary(string path) => NativeLibrary.Load(
        path,
        typeof(NativeLiteRtApi).Assembly,
        DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.UserDirectories | DllImportSearchPath.SafeDirectories);

    /// <summary>
    /// Only a Windows process running as x64 is checked; every other OS and architecture passes.
    /// Avx2.IsSupported is the runtime's own answer, which also reflects whether the OS enables the
    /// AVX state.
    /// </summary>
    private static void EnsureRuntimeInstructionSetSupport(string path)
    {
        if (OperatingSystem.IsWindows() &&
            RuntimeInformation.ProcessArchitecture == Architecture.X64 &&
            !System.Runtime.Intrinsics.X86.Avx2.IsSupported)
        {
            throw new NativeLiteRtException(
                $"The LiteRT-LM {PinnedVersion} Windows x64 runtime was compiled with AVX2 and requires an AVX2-capable CPU with OS AVX state support. This machine cannot safely load '{path}'.",
                path);
        }
    }

    /// <summary>
    /// Looks the export up by its exact name. The delegate type's attributes decide the calling
    /// convention and how arguments are marshaled. A missing name raises
    /// EntryPointNotFoundException, which is rethrown as NativeLiteRtException with the library
    /// path and export name attached.
    /// </summary>
    private T Bind<T>(string exportName) where T : Delegate
    {
        try
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library.DangerousGetHandle(), exportName));
        }
        catch (EntryPointNotFoundException exception)
        {
            throw new NativeLiteRtException(
                $"LiteRT-LM library '{LibraryPath}' is missing required export '{exportName}'. This binding requires the C ABI from {PinnedVersion}; rebuild or install a matching library.",
                LibraryPath,
                exportName,
                exception);
        }
    }

    /// <summary>
    /// Lazy iterator; nothing runs until LoadPackaged enumerates it. Any OS that is not Windows or
    /// macOS is treated as "linux".
    /// </summary>
    private static IEnumerable<string> GetPackagedCandidates()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        // The architecture comes from the enum name in lower case: Architecture.Arm64 becomes
        // "arm64", so a Linux process on it gets "linux-arm64".
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var rid = $"{os}-{architecture}";
        // Only these four identifiers have packaged binaries; others, such as "osx-x64" or
        // "win-arm64", produce no candidates.
        if (rid is not ("win-x64" or "linux-x64" or "linux-arm64" or "osx-arm64"))
            yield break;

        // Example: for "linux-arm64" the candidates are BaseDirectory/libLiteRtLm.so and then
        // BaseDirectory/runtimes/linux-arm64/native/libLiteRtLm.so, tried in that order.
        var name = os == "win" ? "LiteRtLm.dll" : os == "osx" ? "libLiteRtLm.dylib" : "libLiteRtLm.so";
        yield return Path.Combine(AppContext.BaseDirectory, name);
        yield return Path.Combine([AppContext.BaseDirectory, "runtimes", rid, "native", name]);
    }

    /// <summary>
    /// All four pointers are passed through unchanged; the caller must marshal any strings into
    /// native memory beforehand.
    /// </summary>
    public nint EngineSettingsCreate(nint modelPath, nint backend, nint visionBackend, nint audioBackend) =>
        _engineSettingsCreate(modelPath, backend, visionBackend, audioBackend);

    public void EngineSettingsDelete(nint settings) => _engineSettingsDelete(settings);

    /// <summary>
    /// The token count is forwarded without any range check.
    /// </summary>
    public void EngineSettingsSetMaxNumTokens(nint settings, int maxNumTokens) =>
        _engineSettingsSetMaxNumTokens(settings, maxNumTokens);

    public nint EngineCreate(nint settings) => _engineCreate(settings);

    public void EngineDelete(nint engine) => _engineDelete(engine);

    /// <summary>
    /// Returns a native config handle; the setters below and EngineCreateSession take it.
    /// </summary>
    public nint SessionConfigCreate() => _sessionConfigCreate();

    public void SessionConfigDelete(nint config) => _sessionConfigDelete(config);

    public void SessionConfigSetMaxOutputTokens(nint config, int maxOutputTokens) =>
        _sessionConfigSetMaxOutputTokens(config, maxOutputTokens);

    /// <summary>
    /// The bool is marshaled as a single byte because of the I1 attribute on the delegate
    /// parameter.
    /// </summary>
    public void SessionConfigSetApplyPromptTemplate(nint config, bool applyPromptTemplate) =>
        _sessionConfigSetApplyPromptTemplate(config, applyPromptTemplate);

    /// <summary>
    /// Both the engine and config handles come from the create methods above.
    /// </summary>
    public nint EngineCreateSession(nint engine, nint config) => _engineCreateSession(engine, config);

    public void SessionDelete(nint session) => _sessionDelete(session);

    /// <summary>
    /// Only forwards the request; what happens to a stream already in progress is up to the native
    /// side.
    /// </summary>
    public void SessionCancelProcess(nint session) => _sessionCancelProcess(session);

    /// <summary>
    /// The type code, data pointer and size are forwarded as given, with no validation here.
    /// </summary>
    public nint InputDataCreate(int type, nint data, nuint size) => _inputDataCreate(type, data, size);

    public void InputDataDelete(nint inputData) => _inputDataDelete(inputData);

    /// <summary>
    /// The callback is marshaled to a native function pointer for this call. This method keeps no
    /// reference to the delegate, so the caller must keep it reachable for as long as native code
    /// may still invoke it. The int status is returned without being interpreted.
    /// </summary>
    public int SessionGenerateContentStream(
        nint session,
        nint inputs,
        nuint numInputs,
        NativeLiteRtStreamCallback callback,
        nint callbackData) =>
        _sessionGenerateContentStream(session, inputs, numInputs, callback, callbackData);

    /// <summary>
    /// The returned result handle is what TokenizeResultGetNumTokens reads and TokenizeResultDelete
    /// frees.
    /// </summary>
    public nint EngineTokenize(nint engine, nint utf8Text) => _engineTokenize(engine, utf8Text);

    public void TokenizeResultDelete(nint result) => _tokenizeResultDelete(result);

    public nuint TokenizeResultGetNumTokens(nint result) => _tokenizeResultGetNumTokens(result);

    /// <summary>
    /// Copies the native UTF-8 string into a managed string and does not free the native buffer. A
    /// null native pointer gives null despite the null-forgiving operator, so callers can still
    /// receive null.
    /// </summary>
    public string StreamChunkGetText(nint chunk) =>
        Marshal.PtrToStringUTF8(_streamChunkGetText(chunk))!;

    /// <summary>
    /// Same conversion as StreamChunkGetText; a chunk with no error text yields null if the native
    /// pointer is null.
    /// </summary>
    public string StreamChunkGetError(nint chunk) =>
        Marshal.PtrToStringUTF8(_streamChunkGetError(chunk))!;

    /// <summary>
    /// The result is read as a one-byte bool, following the I1 return attribute.
    /// </summary>
    public bool StreamChunkIsFinal(nint chunk) => _streamChunkIsFinal(chunk);

    /// <summary>
    /// Returns a native handle that the ConversationConfigSet* methods fill in before
    /// ConversationCreate uses it.
    /// </summary>
    public nint ConversationConfigCreate() => _conversationConfigCreate();

    public void ConversationConfigSetSessionConfig(nint config, nint sessionConfig) =>
        _conversationConfigSetSessionConfig(config, sessionConfig);

    /// <summary>
    /// The JSON is passed as a pointer already marshaled by the caller; no text handling happens
    /// here. The same holds for the tools, messages and extra-context setters below.
    /// </summary>
    public void ConversationConfigSetSystemMessage(nint config, nint systemMessageJson) =>
        _conversationConfigSetSystemMessage(config, systemMessageJson);

    public void ConversationConfigSetTools(nint config, nint toolsJson) =>
        _conversationConfigSetTools(config, toolsJson);

    public void ConversationConfigSetMessages(nint config, nint messagesJson) =>
        _conversationConfigSetMessages(config, messagesJson);

    public void ConversationConfigSetExtraContext(nint config, nint extraContextJson) =>
        _conversationConfigSetExtraContext(config, extraContextJson);

    public void ConversationConfigDelete(nint config) => _conversationConfigDelete(config);

    /// <summary>
    /// Takes the engine handle together with a filled conversation config handle.
    /// </summary>
    public nint ConversationCreate(nint engine, nint config) => _conversationCreate(engine, config);

    /// <summary>
    /// Returns whatever handle the native clone produces; nothing here checks it.
    /// </summary>
    public nint ConversationClone(nint conversation) => _conversationClone(conversation);

    public void ConversationDelete(nint conversation) => _conversationDelete(conversation);

    /// <summary>
    /// Same callback lifetime rule as SessionGenerateContentStream. The extra-context and
    /// optional-args pointers are forwarded unchanged.
    /// </summary>
    public int ConversationSendMessageStream(
        nint conversation,
        nint messageJson,
        nint extraContext,
        nint optionalArgs,
        NativeLiteRtStreamCallback callback,
        nint callbackData) =>
        _conversationSendMessageStream(conversation, messageJson, extraContext, optionalArgs, callback, callbackData);

    /// <summary>
    /// Unlike the stream-chunk getters, the result stays a raw pointer: it is neither converted to
    /// a string nor freed here, and the caller must deal with it.
    /// </summary>
    public nint ConversationRenderMessageToString(nint conversation, nint messageJson) =>
        _conversationRenderMessageToString(conversation, messageJson);

    /// <summary>
    /// Returns a raw pointer, handled the same way as ConversationRenderMessageToString.
    /// </summary>
    public nint ConversationRenderPrefaceToString(nint conversation) =>
        _conversationRenderPrefaceToString(conversation);

    public void ConversationCancelProcess(nint conversation) => _conversationCancelProcess(conversation);

    /// <summary>
    /// Returns the handle that ConversationOptionalArgsSetMaxOutputTokens configures and
    /// ConversationSendMessageStream accepts.
    /// </summary>
    public nint ConversationOptionalArgsCreate() => _conversationOptionalArgsCreate();

    /// <summary>
    /// The token count is forwarded without any range check.
    /// </summary>
    public void ConversationOptionalArgsSetMaxOutputTokens(nint optionalArgs, int maxOutputTokens) =>
        _conversationOptionalArgsSetMaxOutputTokens(optionalArgs, maxOutputTokens);

    public void ConversationOptionalArgsDelete(nint optionalArgs) => _conversationOptionalArgsDelete(optionalArgs);

    /// <summary>
    /// Every delegate is declared Cdecl. The parameter types and their order must match the native
    /// signatures exactly, since nothing verifies them at run time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint LoadedFileCreateDelegate(nint modelPath);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LoadedFileDeleteDelegate(nint loadedFile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int LoadedFileModelTypeDelegate(nint loadedFile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint LoadedFileMaxContextTokensDelegate(nint loadedFile);

    /// <summary>
    /// I1 reads a one-byte bool. Default bool marshaling expects a four-byte value and would read
    /// the wrong bits here.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool LoadedFileIsDynamicContextDelegate(nint loadedFile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool LoadedFileSupportsFunctionCallingDelegate(nint loadedFile);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint EngineSettingsCreateDelegate(nint modelPath, nint backend, nint visionBackend, nint audioBackend);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EngineSettingsDeleteDelegate(nint settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EngineSettingsSetMaxNumTokensDelegate(nint settings, int maxNumTokens);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint EngineCreateDelegate(nint settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EngineDeleteDelegate(nint engine);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint SessionConfigCreateDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionConfigDeleteDelegate(nint config);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionConfigSetMaxOutputTokensDelegate(nint config, int maxOutputTokens);

    /// <summary>
    /// I1 on the parameter passes the bool as one byte, which matches the return marshaling used
    /// elsewhere in this class.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionConfigSetApplyPromptTemplateDelegate(
        nint config,
        [MarshalAs(UnmanagedType.I1)] bool applyPromptTemplate);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint EngineCreateSessionDelegate(nint engine, nint config);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionDeleteDelegate(nint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SessionCancelProcessDelegate(nint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint InputDataCreateDelegate(int type, nint data, nuint size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InputDataDeleteDelegate(nint inputData);

    /// <summary>
    /// The callback parameter is converted to a native function pointer when the call is made.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SessionGenerateContentStreamDelegate(
        nint session,
        nint inputs,
        nuint numInputs,
        NativeLiteRtStreamCallback callback,
        nint callbackData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint EngineTokenizeDelegate(nint engine, nint utf8Text);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TokenizeResultDeleteDelegate(nint result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint TokenizeResultGetNumTokensDelegate(nint result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint StreamChunkGetTextDelegate(nint chunk);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint StreamChunkGetErrorDelegate(nint chunk);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool StreamChunkIsFinalDelegate(nint chunk);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationConfigCreateDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigSetSessionConfigDelegate(nint config, nint sessionConfig);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigSetSystemMessageDelegate(nint config, nint systemMessageJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigSetToolsDelegate(nint config, nint toolsJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigSetMessagesDelegate(nint config, nint messagesJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigSetExtraContextDelegate(nint config, nint extraContextJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationConfigDeleteDelegate(nint config);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationCreateDelegate(nint engine, nint config);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationCloneDelegate(nint conversation);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationDeleteDelegate(nint conversation);

    /// <summary>
    /// Shares the callback marshaling and the delegate lifetime rule with the session stream
    /// delegate above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ConversationSendMessageStreamDelegate(
        nint conversation,
        nint messageJson,
        nint extraContext,
        nint optionalArgs,
        NativeLiteRtStreamCallback callback,
        nint callbackData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationRenderMessageToStringDelegate(nint conversation, nint messageJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationRenderPrefaceToStringDelegate(nint conversation);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationCancelProcessDelegate(nint conversation);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ConversationOptionalArgsCreateDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationOptionalArgsSetMaxOutputTokensDelegate(nint optionalArgs, int maxOutputTokens);

    /// <summary>
    /// Releases the optional-args handle created by ConversationOptionalArgsCreate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ConversationOptionalArgsDeleteDelegate(nint optionalArgs);
}
