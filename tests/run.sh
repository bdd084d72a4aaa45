#!/bin/sh
# Builds, then runs each test class in a test host of its own: the program keeps its state in
# statics, so each class starts it afresh. Fails when any class fails.
cd "$(dirname "$0")/.." && dotnet build Cinema.sln || exit 1
rc=0
for f in tests/Cinema.Tests/*Tests.cs; do
    c=$(basename "$f" .cs)
    dotnet test tests/Cinema.Tests/Cinema.Tests.csproj --no-build --filter "FullyQualifiedName~Cinema.Tests.$c." || rc=1
done
exit $rc
