/*
 * Defines the JSON request bodies for screen click, key and scroll input, plus the response to a
 * click. Each property's wire key is fixed by its JsonPropertyName attribute, so the camelCase
 * names hold whatever naming policy the serializer uses. Click and scroll points are given as
 * doubles together with the width and height of the frame they were measured against. Every
 * optional member defaults to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Screen;

/// <summary>
/// JSON bodies for screen interaction requests and their response.
/// </summary>
public sealed record ScreenClickRequest(
    [property: JsonPropertyName("streamId")] string StreamId,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("frameWidth")] double FrameWidth,
    [property: JsonPropertyName("frameHeight")] double FrameHeight,
    [property: JsonPropertyName("button")] string? Button = null,
    [property: JsonPropertyName("controlToken")] string? ControlToken = null);

/// <summary>
/// Text, Key, Modifiers and Action are all optional, and nothing in the record requires any of them
/// to be set, so a body carrying only a stream id still binds.
/// </summary>
public sealed record ScreenKeyRequest(
    [property: JsonPropertyName("streamId")] string StreamId,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("key")] string? Key = null,
    [property: JsonPropertyName("modifiers")] IReadOnlyList<string>? Modifiers = null,
    [property: JsonPropertyName("action")] string? Action = null,
    [property: JsonPropertyName("controlToken")] string? ControlToken = null);

/// <summary>
/// A vertical/horizontal scroll-wheel gesture at a remote-frame point.
/// </summary>
public sealed record ScreenScrollRequest(
    [property: JsonPropertyName("streamId")] string StreamId,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("deltaX")] double DeltaX,
    [property: JsonPropertyName("deltaY")] double DeltaY,
    [property: JsonPropertyName("frameWidth")] double FrameWidth,
    [property: JsonPropertyName("frameHeight")] double FrameHeight,
    [property: JsonPropertyName("controlToken")] string? ControlToken = null);

/// <summary>
/// Unlike the double request coordinates, ScreenX and ScreenY are nullable integers, and they stay
/// null unless whoever builds the response fills them in.
/// </summary>
public sealed record ScreenClickResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("screenX")] int? ScreenX = null,
    [property: JsonPropertyName("screenY")] int? ScreenY = null);
