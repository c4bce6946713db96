/*
 * Reads a Wavefront-style text model into an ObjModel in one pass. Vertex, texture-coordinate and
 * normal lines fill the model's shared lists. Each usemtl line starts a new ModelComponent whose
 * color comes from keywords or numbers in the material name, and each face line adds index triples
 * to the most recent component. Lines of any other kind are ignored, and a failure while reading
 * is rethrown wrapped in one load exception.
 */
using RensaTo.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using GlmNet;
using System.Text.RegularExpressions;

namespace RensaTo.Utils
{
    /// <summary>
    /// A very basic, poorly optimized 3D Model loader. Only works with very very specific files at the moment.
    /// </summary>
    public class ObjLoader 
    {
        /// <summary>
        /// Matches the first three comma-separated digit runs in an "Opaque" material name, so
        /// "Opaque_12,200,255" yields "12,200,255".
        /// </summary>
        private static string OpaqueMatPattern = @"\d+,\d+,\d+";

        /// <summary>
        /// A missing file throws FileNotFoundException before reading starts, so that case is not
        /// wrapped like the failures below.
        /// </summary>
        public static ObjModel Load(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException();
            }

            StreamReader sr = null;
            
            var model = new ObjModel();
            ModelComponent component = null;

            try
            {
                // The reader owns the FileStream, so closing it in finally also releases the file
                // on success or failure.
                sr = new StreamReader(new FileStream(fileName, FileMode.Open));

                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (String.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                    // Splitting on a single space turns repeated spaces into empty fields, which
                    // shift the numbers out of the positions read below and make the parse fail.
                    var data = line.Split(' ');

                    switch (data[0])
                    {
                        case "usemtl":
                            // Every usemtl line starts a new component, even when it repeats an
                            // earlier material name, so later faces never join an earlier
                            // component.
                            component = new ModelComponent();
                            component.Parent = model;
                            // Keywords are tested in this order with case-sensitive Contains, and
                            // the first match wins, so a name holding both "Blue" and "Opaque"
                            // gets the fixed blue. A Translucent name without "White", or a name
                            // with no keyword, keeps the color the component was created with.
                            if (data[1].Contains("Translucent"))
                            {
                                if (data[1].Contains("White"))
                                {
                                    component.Material.ObjectColor = new vec4(1.0f, 1f, 1f, 0.65f);
                                }
                            }
                            else if (data[1].Contains("Clear"))
                            {
                                component.Material.ObjectColor = new vec4(1, 1, 1, 0.5f);
                            }
                            else if (data[1].Contains("Yellow"))
                            {
                                component.Material.ObjectColor = new vec4(0.878f, 0.65f, 0.254f, 1f);
                            }
                            else if (data[1].Contains("Blue"))
                            {
                                component.Material.ObjectColor = new vec4(0.164f, 0.176f, 0.321f, 1f);
                            }
                            else if (data[1].Contains("Black"))
                            {
                                component.Material.ObjectColor = new vec4(0.15f, 0.15f, 0.15f, 1f);
                            }
                            else if(data[1].Contains("Red"))
                            {
                                component.Material.ObjectColor = new vec4(1f, 0f, 0f, 1f);
                            }
                            else if (data[1].Contains("Green"))
                            {
                                component.Material.ObjectColor = new vec4(0.396f, 0.584f, 0.368f, 1f);
                            }
                            else if (data[1].Contains("Opaque"))
                            {
                                // For "Opaque_12,200,255" each channel is divided by 255, giving
                                // about (0.047, 0.784, 1.0) with alpha 1. A name with fewer than
                                // three numbers leaves the match empty, and the parse then throws,
                                // failing the whole load.
                                var m = Regex.Match(data[1], OpaqueMatPattern);
                                var matdata = m.Value.Split(',');
                                component.Material.ObjectColor = new vec4(
                                    float.Parse(matdata[0], NumberStyles.Any, CultureInfo.InvariantCulture) / 255f,
                                    float.Parse(matdata[1], NumberStyles.Any, CultureInfo.InvariantCulture) / 255f,
                                    float.Parse(matdata[2], NumberStyles.Any, CultureInfo.InvariantCulture) / 255f,
                                    1f
                                );
                            }
                            model.Components.Add(component);
                            break;
                        case "v":
                            model.Vertices.Add(new vec3(
                                        float.Parse(data[1], NumberStyles.Any, CultureInfo.InvariantCulture),
                                        float.Parse(data[2], NumberStyles.Any, CultureInfo.InvariantCulture),
                                        float.Parse(data[3], NumberStyles.Any, CultureInfo.InvariantCulture)
                                ));
                            break;
                        case "vt":
                            model.TexCoords.Add(new vec2(
                                        float.Parse(data[1], NumberStyles.Any, CultureInfo.InvariantCulture),
                                        float.Parse(data[2], NumberStyles.Any, CultureInfo.InvariantCulture)
                                ));
                            break;
                        case "vn":
                            model.Normals.Add(new vec3(
                                        float.Parse(data[1], NumberStyles.Any, CultureInfo.InvariantCulture),
                                        float.Parse(data[2], NumberStyles.Any, CultureInfo.InvariantCulture),
                                        float.Parse(data[3], NumberStyles.Any, CultureInfo.InvariantCulture)
                                ));
                            break;
                        case "f":
                            // Only the first three corners of a face are read, so extra corners on
                            // the line are dropped. Each corner must be written as "v/t/n"; a form
                            // such as "5//2" leaves an empty texture field that fails int.Parse.
                            var face = new Facet();

                            var comps = new List<string[]>();
                            comps.Add(data[1].Split('/'));
                            comps.Add(data[2].Split('/'));
                            comps.Add(data[3].Split('/'));

                            for (int i = 0; i < 3; i++)
                            {
                                // Indices are stored exactly as written in the file, with no
                                // rebasing or resolving of negative values.
                                face.Coords[i].V = int.Parse((comps[i])[0]);
                                face.Coords[i].T = int.Parse((comps[i])[1]);
                                face.Coords[i].N = int.Parse((comps[i])[2]);
                            }

                            // A face that comes before any usemtl line finds no component here and
                            // fails the load.
                            component.Facets.Add(face);
                            break;

                    }

                }
            }
            catch (Exception e)
            {
                // Every failure inside the read, parse errors and bad indexing included, surfaces
                // as this one exception type, with the cause kept as the inner exception.
                throw new Exception("Failed to load .obj File", e);
            }
            finally
            {
                if (sr != null) sr.Close();
            }

            return model;
        }
    }
    }
