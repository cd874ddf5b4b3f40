/*
 * A command-line client that logs in to a server with the first four arguments and then runs one
 * command: it lists projects with their tags, reads tag values, or writes them. Every failure goes
 * through Fail, which prints the service's own error text and exits with 1. The -text and -xml
 * flags are pulled out of the words after the command, so they may sit anywhere among the tag
 * names.
 */
using System;
using System.Collections.Generic;
using WAWebServiceInterface;

namespace WAWebServiceExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // Five arguments are the minimum, so "get" or "list" with nothing after it still gets
            // through.
            if (args.Length < 5)
            {
                Console.WriteLine("usage: SERVER PROJECT USER PASSWORD list | get [-text] [-xml] TAG... | set [-text] TAG VALUE [TAG VALUE...]");
                return 1;
            }
            WAWebService service = new WAWebService();
            // Init has to succeed before any other call, so a failed login ends the program here.
            if (!service.Init(args[0], args[1], args[2], args[3]))
                return Fail(service);
            // This holds every word after the command, and it is empty when exactly five arguments
            // are given.
            List<string> rest = new List<string>(args).GetRange(5, args.Length - 5);
            // List.Remove drops only the first match and reports whether it found one. For
            // example, "get Speed -text Grade" leaves [Speed, Grade] with isText true, but a
            // second "-text" would stay behind as a tag name.
            bool isText = rest.Remove("-text");
            bool isXml = rest.Remove("-xml");
            switch (args[4])
            {
                case "list":
                    foreach (WALoginProjInfo project in service.GetProjectList())
                    {
                        Console.WriteLine(project.ID + "\t" + project.Name + "\t" + project.Description);
                        // The project is switched before each tag list, so the tags printed under
                        // a project belong to that project. When the loop ends, the service is
                        // left on the last project.
                        service.SetProject(project.Name);
                        WAGetTagListResponseObj tagList = service.WAGetTagList();
                        // One failed tag list stops the whole listing with exit code 1, even after
                        // earlier projects were printed.
                        if (tagList == null)
                            return Fail(service);
                        foreach (WATagListItem tag in tagList.Tags)
                            Console.WriteLine("\t" + tag.Name + "\t" + tag.Description);
                    }
                    return 0;
                case "get":
                    WAGetValResponseObj values;
                    if (isXml)
                        values = service.GetValuesByXml(rest.ToArray(), isText);
                    else
                        values = service.GetValueText(rest.ToArray(), isText);
                    if (values == null)
                        return Fail(service);
                    foreach (WAGetValValue value in values.Values)
                        Console.WriteLine(value.Name + "\t" + value.Value + "\t" + value.Quality);
                    return 0;
                case "set":
                    bool ok;
                    // Exactly two words use the single-value call. Any other count is split by
                    // position into names and values.
                    if (rest.Count == 2)
                    {
                        ok = isText ? service.SetValueText(rest[0], rest[1]) : service.SetValueNumeric(rest[0], rest[1]);
                    }
                    else
                    {
                        List<string> names = new List<string>();
                        List<string> vals = new List<string>();
                        for (int i = 0; i < rest.Count; i++)
                        {
                            // Even positions are names and odd ones are values, so an odd count
                            // such as "A 1 B" gives names [A, B] and values [1].
                            if (i % 2 == 0)
                                names.Add(rest[i]);
                            else
                                vals.Add(rest[i]);
                        }
                        ok = isText ? service.SetValuesText(names.ToArray(), vals.ToArray()) : service.SetValuesNumeric(names.ToArray(), vals.ToArray());
                    }
                    if (!ok)
                        return Fail(service);
                    Console.WriteLine("ok");
                    return 0;
            }
            // This is reached only for an unmatched command, because every case returns.
            Console.WriteLine("unknown command " + args[4]);
            return 1;
        }

        static int Fail(WAWebService service)
        {
            Console.WriteLine(service.GetErrMsg());
            return 1;
        }
    }
}
