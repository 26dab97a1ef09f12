using System;
using System.Collections.Generic;

namespace Korzh.EasyQuery.Db
{
    public class TablePathFinder
    {
        private readonly TableList _usedTables;

        public TablePathFinder(TableList usedTables)
        {
            _usedTables = usedTables;
        }

        /// <summary>
        /// This is a breadth-first search, so the path returned has the fewest links. Among paths
        /// of that length, the one with the highest weight wins, and tables already used add a
        /// bonus of 100. It returns null when the tables are not connected.
        /// </summary>
        public Path FindPath(Table table1, Table table2)
        {
            var curSteps = new PathList();

            Table StartTable = table1;
            Table DestTable = table2;

            Path foundPath = new Path();
            foundPath.Add(StartTable); // Add first Table on Path List

            curSteps.Add(foundPath);

            bool IsDestReached = false;
            while (curSteps.Count != 0)
            {
                var nextSteps = new PathList();
                foreach (Path path in curSteps)
                {
                    if (CheckPath(path, DestTable, nextSteps))
                    {
                        path.Add(DestTable);
                        IsDestReached = true;
                        // Count < 2 means that only the start-table placeholder has been stored so
                        // far.
                        if (foundPath.Count < 2 || path.Weight > foundPath.Weight)
                        {
                            foundPath = path;
                        }
                    }
                }
                curSteps = nextSteps;
                // The search stops after the first level that reaches the destination, so longer
                // paths are never weighed.
                if (IsDestReached)
                {
                    return foundPath;
                }
            }
            return null;
        }

        private void AddTableWithWeight(Path path, Table table) 
        {
            path.Add(table);
            path.Weight += table.GetWeight();
            if (_usedTables.Contains(table))
            {
                path.Weight += 100;
            }
        }

        private bool CheckPath(Path path, Table destTable, PathList nextStep) 
        {
            Table lastTable = path.EndPoint;

            // On every step we get the last table and then we search links for it. If we find a link we get the table on the
            // other side of the found link and check if it is the dest table. If no we repeat the same for this table.

            foreach (TableLink link in lastTable.Links)
            {
                if (link.IsEnabled)
                {
                    Table curTable = (link.Table1 == lastTable) ? link.Table2 : link.Table1;
                    if (curTable == destTable)
                    {
                        // This discards the next level's candidates once the destination is
                        // reachable. Paths still pending at this level can refill it, but the
                        // search ends after this level anyway.
                        nextStep.Clear();
                        return true;
                    }
                    // Tables already on the path are skipped, which keeps cycles out.
                    if (path.IndexOf(curTable) < 0)
                    {
                        var newPath = new Path(path);
                        AddTableWithWeight(newPath, curTable);

                        nextStep.Add(newPath);
                    }
                }
            }
            return false;
        }

    }
}
