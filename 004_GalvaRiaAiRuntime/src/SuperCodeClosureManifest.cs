/*
 * Describes a closure manifest: a fixed schema name, solution and platform metadata, and each
 * file's path, size, SHA-256 hash and executable flag.
 */
namespace GalvaRia.Ai.Runtime;

/// <summary>
/// The constructor is internal, so only this assembly can create manifests; every property is
/// get-only and Schema is a constant.
/// </summary>
public sealed class SuperCodeClosureManifest{internal SuperCodeClosureManifest(string solution,string closureVersion,string sourceSha,string platform,string entry,string node,string profileTemplate,string licenses,IReadOnlyList<SuperCodeClosureFile>files){Solution=solution;ClosureVersion=closureVersion;SourceSha=sourceSha;Platform=platform;Entry=entry;Node=node;ProfileTemplate=profileTemplate;Licenses=licenses;Files=files;}    public string Schema=>"galvaria.super-code-closure.v2";public string Solution{get;}public string ClosureVersion{get;}public string SourceSha{get;}public string Platform{get;}public string Entry{get;}public string Node{get;}public string ProfileTemplate{get;}public string Licenses{get;}public IReadOnlyList<SuperCodeClosureFile>Files{get;}}
public sealed record SuperCodeClosureFile(string Path,long Size,string Sha256,bool Executable);
