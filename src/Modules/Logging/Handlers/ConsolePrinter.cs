/*
 * Renders each log entry to the console as a Spectre.Console tree. HandleLog builds a header of
 * time, padded level label, author id tail, author name and scope trail. It then adds a message
 * node, the detail nodes from FormatDetailsJson and the rendered exception, and writes the tree
 * followed by a blank line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MongoDB.Bson.IO;
using Microsoft.Extensions.Logging;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Utilities;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Veltedor.Modules.Logging.Handlers;

public class ConsolePrinter : ILogHandler
{
    public ConsolePrinter(ISerializationProvider? serialization = null)
    {
        _serialization = serialization;
        
        // HandleLog indexes this table and the label table directly, so removing a level's entry
        // makes logging at that level throw KeyNotFoundException.
        LevelToStyleMappings = new Dictionary<LogLevel, Style>
        {
            { LogLevel.None,        Color.Grey },
            { LogLevel.Trace,       Color.Grey },
            { LogLevel.Debug,       Color.DarkGreen },
            { LogLevel.Information, Color.White },
            { LogLevel.Warning,     Color.DarkOrange },
            { LogLevel.Error,       Color.Red3_1 },
            { LogLevel.Critical,    Color.Red1 }
        };

        // Labels are padded to five characters so the columns after them line up; "INFO" becomes
        // "INFO ".
        LevelToTextMappings = new Dictionary<LogLevel, string>
        {
            { LogLevel.None,        "NONE".PadRight(5) },
            { LogLevel.Trace,       "TRACE".PadRight(5) },
            { LogLevel.Debug,       "DEBUG".PadRight(5) },
            { LogLevel.Information, "INFO".PadRight(5) },
            { LogLevel.Warning,     "WARN".PadRight(5) },
            { LogLevel.Error,       "ERROR".PadRight(5) },
            { LogLevel.Critical,    "FATAL".PadRight(5) },
        };

        StyleAuthorId   = new Style(Color.MediumOrchid);
        StyleAuthorName = new Style(Color.Orange3);
        StyleScope      = new Style();
        StyleMessage    = new Style();
        StyleItem       = new Style(Color.LightSteelBlue3);
        
        ExceptionSettings = new ExceptionSettings { Format = ExceptionFormats.ShortenTypes | ExceptionFormats.ShortenMethods };
    }

    public LogLevel MinimumLevel { get; set; } = LogLevel.Trace;
    
    public void HandleLog(LogItem log)
    {
        if (log.Level < MinimumLevel)
            return;
        
        List<IRenderable> headerLine =
        [
            new Text($"[{log.Time:HH:mm:ss.ffff}]"),
            new Text(LevelToTextMappings[log.Level], LevelToStyleMappings[log.Level])
        ];
        
        if (log.AuthorId != Guid.Empty)
        {
            // The "N" format gives 32 hex digits with no hyphens, and the range keeps the last
            // eight as a short tag, so an id ending in ...89abcdef prints as #89abcdef.
            string id = log.AuthorId.ToString("N");
            headerLine.Add(new Text($"#{id[^8..] }", StyleAuthorId));
        }
        
        if (!string.IsNullOrWhiteSpace(log.AuthorName))
            headerLine.Add(new Text("\"" + log.AuthorName + "\"", StyleAuthorName));
        
        if (log.Scope is not null)
        {
            var scopeTrails = new StringBuilder();
            var traceScopes = new Stack<LogScope>();
            
            // The walk runs from the innermost scope outward, and popping the stack reverses it so
            // the trail reads outermost first. A "Load" scope opened inside "Startup" prints " →
            // Startup → Load".
            for (LogScope? scope = log.Scope; scope is not null; scope = scope.UpperScope)
                traceScopes.Push(scope);

            while (traceScopes.TryPop(out LogScope? scope))
                scopeTrails.Append($" [bold white]→[/] {scope.Message.EscapeMarkup()}");
            headerLine.Add(new Markup(scopeTrails.ToString(), StyleScope));
        }
        
        // Expand = false keeps the header columns at content width instead of spreading them
        // across the console.
        var messageTree = new Tree(new Columns(headerLine) { Expand = false });

        AppendItemColumns(messageTree, "Message:", new Text(log.Message, StyleMessage));
        if (log.Details.Count > 0)
            FormatDetailsJson(messageTree, log.Details);
        if (log.Exception is not null)
            messageTree.AddNode(log.Exception.GetRenderable(ExceptionSettings));
        
        AnsiConsole.Write(messageTree);
        AnsiConsole.WriteLine();
    }

    /// <summary>
    /// Stacks the title above the content; used for panels and the JSON block.
    /// </summary>
    private void AppendItemRows(Tree messageTree, string title, IRenderable content)
        => messageTree.Nodes.Add(new TreeNode(
            new Rows(
                new Text(title, StyleItem),
                content
            )
        ));

    private void AppendItemColumns(Tree messageTree, string title, IRenderable content)
        => messageTree.Nodes.Add(new TreeNode(
            new Columns(
                new Text(title, StyleItem),
                content
            ) { Expand = false }
        ));

    /// <summary>
    /// Renderables and strings each get their own node as they are met, and null values are
    /// skipped. Every other value becomes one member of a single JSON document, shown as one
    /// "Details:" node after all the others. The writer is created at the first such value, so
    /// details holding only strings, renderables or nulls add no JSON node.
    /// </summary>
    private void FormatDetailsJson(Tree messageTree, ExpandoDictionary details)
    {
        var textWriter = new StringWriter();
        JsonWriter? jsonWriter = null;

        foreach ((string? key, object? value) in details)
        {
            if (value is IRenderable renderable)
            {
                AppendItemRows(messageTree, key + ":", new Panel(renderable) { Border = BoxBorder.Rounded });
                continue;
            }

            if (value is string content)
            {
                AppendItemColumns(messageTree, key + ":", new Text(content));
                continue;
            }
            
            if (value is null)
                continue;

            if (jsonWriter is null)
            {
                jsonWriter = new JsonWriter(textWriter);
                jsonWriter.WriteStartDocument();
            }

            jsonWriter.WriteName(key);
            // Without a serialization provider, the value's ToString text is written as a JSON
            // string. With one, the value is serialized by its runtime type through a
            // SnapshotWriter over the same writer.
            if (_serialization is null)
                jsonWriter.WriteString(value.ToString());
            else
                _serialization.SaveSnapshot(value.GetType(), value, new SnapshotWriter(jsonWriter));
        }
        
        if (jsonWriter is null)
            return;
        
        jsonWriter.WriteEndDocument();
        // Flushing ensures all JSON has reached the StringWriter before its text is read.
        jsonWriter.Flush();
        AppendItemRows(
            messageTree,
            "Details:",
            new Spectre.Console.Json.JsonText(textWriter.ToString())
        );
    }

    
    /// <summary>
    /// The fields are read-only, but the dictionaries themselves can still be edited to change
    /// per-level styles and labels.
    /// </summary>
    public readonly Dictionary<LogLevel, Style>  LevelToStyleMappings;
    public readonly Dictionary<LogLevel, string> LevelToTextMappings;

    public Style StyleAuthorId   { get; set; }
    public Style StyleAuthorName { get; set; }
    public Style StyleScope      { get; set; }
    public Style StyleMessage    { get; set; }
    public Style StyleItem       { get; set; }
    public ExceptionSettings ExceptionSettings { get; set; }

    private readonly ISerializationProvider? _serialization;
}
