/*
 * Plain data holders: a book keeps a default before-seconds value and a list of runs; each run
 * records a provider, an origin time, an offset and its marked moments; each moment stores its
 * mark time, a millisecond position, a note and its own before-seconds value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

public sealed class StreamMoment{public string Id{get;set;}=Guid.NewGuid().ToString("N");public DateTimeOffset MarkedUtc{get;set;}public long Milliseconds{get;set;}public int BeforeSeconds{get;set;}=60;public string Note{get;set;}="";}
/// <summary>
/// ToString shows the origin in local time, the provider, the moment count and the first four
/// characters of Id, which the default 32-character hex guid always has.
/// </summary>
public sealed class StreamMomentRun{public string Id{get;set;}=Guid.NewGuid().ToString("N");public string Provider{get;set;}="";public DateTimeOffset OriginUtc{get;set;}public int OffsetSeconds{get;set;}public List<StreamMoment>Moments{get;set;}=new();public override string ToString()=>OriginUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm")+" · "+Provider+" · "+Moments.Count+" marcas · "+Id.Substring(0,4);}
public sealed class StreamMomentBook{public int BeforeSeconds{get;set;}=60;public List<StreamMomentRun>Runs{get;set;}=new();}
