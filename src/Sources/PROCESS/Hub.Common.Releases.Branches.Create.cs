/*
 * Creates a release or hotfix branch across a project's repositories, as a chain of stages where
 * each stage returns the next one. Control runs Start → ProjectGet → ProjectLayersGet → LayersGet
 * → optional RepositoriesGet → BranchCreate → Success. Any validation or lookup problem sets Error
 * and ends in Failed. Stages share state through Context: the project, the layer ids and layers,
 * the resolved code repositories, and finally the parsed branch list. Each stage reads only what
 * an earlier stage wrote there.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using CRUD.Models.Layer;
using CRUD.Models.Project;
using CRUD.Models.ProjectLayer;
using CRUD.Models.AdapterRepository;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages.Definitions;
using ELTATIX.Script.Helpers;

namespace ELTATIX.Sources.PROCESS;

[Process( "Hub.Common.Releases.Branches.Create" )]
public class HubCommonReleasesBranchesCreate : BaseTypedProcess<HubCommonReleasesBranchesCreateInitObject, HubCommonReleasesBranchesCreateContext, HubCommonReleasesBranchesCreateProcessResult>, IProcessScript
{
    // ============================================ //
    //            CONSTRUCTOR                       //
    // ============================================ //
    public HubCommonReleasesBranchesCreate( JToken initObject, JObject session )
        : base( initObject, session ) { }// end ctor

    // ============================================ //
    //            PROPERTIES                        //
    // ============================================ //
    // ----- Слой платформы -----
    public override string Layer => "platform";


    // ============================================ //
    //            METHODS                           //
    // ============================================ //
    #region Стадии

    public StartDefinition Start()
    {
        // The start stage has no work of its own and only hands control to the project lookup.
        StartDefinition stage = new StartDefinition( "Start" ) { GetNextStage = () => () => this.ProjectGet() };
        return stage;
    }

    public EndDefinition Failed()
    {
        // Builds the failure result from whatever Error the failing stage set just before
        // returning this stage.
        EndDefinition stage =
            new EndDefinition( "Failed" ) { GetData = ( EndData stage ) => this.FailedResult( this.Error ) };
        return stage;
    }

    public EndDefinition Success()
    {
        // Returns the requested name and base with the branch list that BranchCreate parsed into
        // Context.Created.
        EndDefinition stage = new EndDefinition( "Success" ) {
            GetData = ( EndData stage ) => this.SuccessResult( new HubCommonReleasesBranchesCreateProcessResult {
                Name = this.InitObject.Name,
                From = this.InitObject.From,
                Layers = this.Context.Created
            } )
        };
        return stage;
    } // end Success


    // ----- Проект и проверка имени ветки и её основы -----
    public CRUDGet<ProjectEntity> ProjectGet()
    {
        // Loads the project by InitObject.ProjectId; the name checks run only after it is found.
        CRUDGet<ProjectEntity> stage = new CRUDGet<ProjectEntity>( "Получаем проект" ) {
            GetData = ( CRUDData stage ) => new CRUD.Core.Contract.CRUDGetRequest { Id = this.InitObject.ProjectId }
        };
        stage.GetNextStage = ( CRUD.Core.Contract.CRUDModelResult<ProjectEntity> result ) => {
            // Context.Project is stored before validation so that later stages can use its Name in
            // errors and in the execution id.
            this.Context.Project = result.Model;

            // The name must start with "rel/" or "hotfix/"; for example "release/x", an empty name
            // or a whitespace-only name ends in Failed.
            if( string.IsNullOrWhiteSpace( this.InitObject.Name )
                || ( !this.InitObject.Name.StartsWith( "rel/" )
                    && !this.InitObject.Name.StartsWith( "hotfix/" ) ) )
            {
                this.Error = SAL.Abstractions.SALError.Create(
                    "BranchNameInvalid",
                    $"Ветка {this.InitObject.Name}: платформа режет только rel/{{ver}} и hotfix/*" );
                return this.Failed;
            }

            // The base is compared exactly, so only "dev" and "master" pass; "Dev" or "main" are
            // rejected.
            if( this.InitObject.From != "dev" && this.InitObject.From != "master" )
            {
                this.Error = SAL.Abstractions.SALError.Create(
                    "BranchBaseInvalid",
                    $"База {this.InitObject.From}: ветка режется только от dev или master" );
                return this.Failed;
            }

            return this.ProjectLayersGet;
        };

        stage.GetNextErrorStage = () => {
            // Only a missing entity is turned into ProjectNotFound; any other error code returns
            // null, so this handler picks no stage and Error keeps its original value.
            if( this.Error.Code == "EntityNotFound" )
            {
                this.Error = SAL.Abstractions.SALError.Create(
                    "ProjectNotFound",
                    $"Проекта #{this.InitObject.ProjectId} нет" );
                return this.Failed;
            }
            return null;
        };

        return stage;
    } // end ProjectGet


    // ----- Связи проект→слой: какие репо ветвить -----
    public CRUDQuery<ProjectLayerEntity> ProjectLayersGet()
    {
        // Reads every project-to-layer link for the project, without paging options, to learn
        // which layers to branch.
        CRUDQuery<ProjectLayerEntity> stage = new CRUDQuery<ProjectLayerEntity>( "Получаем связи слоёв" ) {
            GetData = ( CRUDData stage ) => new CRUD.Core.Contract.CRUDQueryRequest {
                Filter = QB.Filter( "And",
                    QB.Condition( "long", "ProjectId", "Equal", this.InitObject.ProjectId ) )
            }
        };
        stage.GetNextStage = ( CRUD.Core.Contract.CRUDPageResult<ProjectLayerEntity> result ) => {
            // Only the layer ids are kept; LayersGet uses them as its "In" filter.
            this.Context.LayerIds = result.Models.Select( x => x.LayerId ).ToArray();
            return this.LayersGet;
        };
        return stage;
    } // end ProjectLayersGet


    // ----- Слои проекта, у которых есть репозиторий -----
    public CRUDQuery<LayerEntity> LayersGet()
    {
        // Keeps the linked layers whose Repo is neither null nor empty, so layers without a
        // repository are never branched.
        CRUDQuery<LayerEntity> stage = new CRUDQuery<LayerEntity>( "Получаем слои проекта" ) {
            GetData = ( CRUDData stage ) => new CRUD.Core.Contract.CRUDQueryRequest {
                Filter = QB.Filter( "And",
                    QB.Condition( "long[]", "Id", "In", this.Context.LayerIds ),
                    QB.Condition( "string", "Repo", "IsNotNull", null ),
                    QB.Condition( "string", "Repo", "NotEqual", "" ) )
            }
        };
        stage.GetNextStage = ( CRUD.Core.Contract.CRUDPageResult<LayerEntity> result ) => {
            this.Context.Layers = result.Models;

            // An empty result covers both a project with no links and one whose layers all lack a
            // repository.
            if( this.Context.Layers.Length == 0 )
            {
                this.Error = SAL.Abstractions.SALError.Create(
                    "ProjectHasNoLayers",
                    $"У проекта {this.Context.Project.Name} нет слоёв с репозиторием" );
                return this.Failed;
            }

            // A null or empty CodeRepositories list skips the registry lookup and goes straight to
            // branch creation.
            return this.InitObject.CodeRepositories is { Length: > 0 }
                 ? this.RepositoriesGet
                 : this.BranchCreate;
        };
        return stage;
    } // end LayersGet


    // ----- Реестр кода: адреса репозиториев и их основные ветки -----
    public CRUDQuery<AdapterRepositoryEntity> RepositoriesGet()
    {
        // Looks up code repositories by name to get each one's address and main branch.
        CRUDQuery<AdapterRepositoryEntity> stage = new CRUDQuery<AdapterRepositoryEntity>( "Репозитории кода" ) {
            GetData = ( CRUDData stage ) => new CRUD.Core.Contract.CRUDQueryRequest {
                Filter = QB.Filter( "And",
                    QB.Condition( "string[]", "Name", "In", this.InitObject.CodeRepositories ) )
            }
        };
        stage.GetNextStage = ( CRUD.Core.Contract.CRUDPageResult<AdapterRepositoryEntity> result ) => {
            this.Context.Repositories = result.Models;
            // Lists every requested name that matches no returned repository; if even one is
            // missing, no branch is created anywhere.
            string[] missing = this.InitObject.CodeRepositories
                .Where( name => this.Context.Repositories.All( r => r.Name != name ) ).ToArray();

            if( missing.Length != 0 )
            {
                this.Error = SAL.Abstractions.SALError.Create(
                    "RepositoryNotFound",
                    $"В реестре кода нет репозиториев: {string.Join( ", ", missing )}" );
                return this.Failed;
            }
            return this.BranchCreate;
        };
        return stage;
    } // end RepositoriesGet


    // ----- Создание веток командой Server.Agent builder_main, токен — секрет агента -----
    // Пары «имя репо» (ветка от From); после «--code» — тройки «имя репо основа» (код).
    // Идемпотентно: существующую ветку не трогаем — довложение идёт через Merge в неё.
    public ScriptDefinition BranchCreate()
    {
        // The script reads its arguments positionally: branch and base first, then layer pairs of
        // name and address, then, after "--code", code triples of name, address and base branch.
        // With set -e, a failed clone or push stops the whole run, and branches pushed earlier in
        // the loop stay in place. An existing branch is not pushed again; it is recorded as
        // "exists" with its current remote commit.
        ScriptDefinition stage = new ScriptDefinition( "Ветка в слоях и коде проекта" ) {
            Script = """
                     set -euo pipefail
                     BRANCH="$1"; BASE="$2"; shift 2
                     TMP=$(mktemp -d)
                     trap 'rm -rf "$TMP"' EXIT
                     # Повтор безопасен: существующую ветку не трогаем (довложение — Merge в неё).
                     # Слои — пары «имя репо» от BASE; после «--code» — тройки «имя репо основа» (код, #106)
                     # Итоговые строки BRANCH — в конце одной строкой (base64): ответ агента несёт только хвост лога (15 строк), а push в GitLab
                     # печатает по 4 строки «remote: …» — их прячем (выводим только при ошибке)
                     : > "$TMP/summary"
                     KIND=layer
                     while [ $# -ge 1 ]; do
                         if [ "$1" = "--code" ]; then KIND=code; shift; continue; fi
                         NAME="$1"; REPO="$2"
                         if [ "$KIND" = code ]; then FROM="$3"; shift 3; else FROM="$BASE"; shift 2; fi
                         AUTH=$(printf %s "$REPO" | sed "s|https://|https://oauth2:${GIT_TOKEN}@|")
                         if git ls-remote --heads "$AUTH" "$BRANCH" | grep -q .; then
                             echo "$KIND $NAME: ветка $BRANCH уже есть"
                             printf 'BRANCH\t%s\t%s\texists\t%s\n' "$KIND" "$NAME" "$(git ls-remote --heads "$AUTH" "$BRANCH" | cut -f1)" >> "$TMP/summary"
                             continue
                         fi
                         git clone --quiet --branch "$FROM" "$AUTH" "$TMP/$KIND-$NAME"
                         git -C "$TMP/$KIND-$NAME" push --quiet origin "HEAD:refs/heads/$BRANCH" 2> "$TMP/push.err" || { cat "$TMP/push.err"; exit 1; }
                         echo "$KIND $NAME: ветка $BRANCH от $FROM ($(git -C "$TMP/$KIND-$NAME" rev-parse --short HEAD))"
                         printf 'BRANCH\t%s\t%s\tcreated\t%s\n' "$KIND" "$NAME" "$(git -C "$TMP/$KIND-$NAME" rev-parse HEAD)" >> "$TMP/summary"
                     done
                     echo "SUMMARY $(base64 -w0 "$TMP/summary")"
                     """
        };
        stage.GetData = ( CommandData stage ) => {
            stage.CommandHandlerType = "Server.Agent";
            stage.CommandHandlerName = "builder_main";

            // For layers (core, url1) and one repository (api, url2, main), the arguments are
            // core, url1, --code, api, url2, main. The "--code" marker is added only when
            // Repositories has elements.
            var args = this.Context.Layers.SelectMany( l => new[] { l.Name, l.Repo } )
                .Concat( this.Context.Repositories.Length == 0
                    ? new string[ 0 ]
                    : new[] { "--code" }
                        .Concat( this.Context.Repositories.SelectMany( r => new[] { r.Name, r.Repo, r.MainBranch } ) ) )
                .ToArray();

            // The first two entities become BRANCH and BASE in the script. The listed secret is
            // the GIT_TOKEN that the script puts into each https address. For project "alpha" and
            // branch "hotfix/fix-x", the execution id is "branch_alpha_hotfix_fix-x".
            return new {
                Entities = new[] { this.InitObject.Name, this.InitObject.From }.Concat( args ).ToArray(),
                Secrets = new[] { "GIT_TOKEN" },
                ExecutionId = $"branch_{this.Context.Project.Name}_{this.InitObject.Name.Replace( '/', '_' )}",
                Action = "BranchCreate",
                Timeout = "00:03:00"
            };
        };

        stage.GetNextStage = () => {
            // Created is rebuilt from scratch on each pass, so it holds only what this run
            // reported.
            this.Context.Created = new JArray();
            // Each log-tail line is taken as is, except the "SUMMARY " line, which is
            // base64-decoded and split into its own lines. This lets the summary survive a log
            // tail that keeps only its last lines.
            foreach( string line in ( (string)this.Result[ "LogTail" ] ).Split( '\n' )
                .SelectMany( l => l.StartsWith( "SUMMARY " ) ? Encoding.UTF8.GetString( Convert.FromBase64String( l.Substring( "SUMMARY ".Length ).Trim() ) ).Split( '\n' ) : new[] { l } ) )
            {
                // Only tab-separated lines starting with "BRANCH" become entries. For example,
                // "BRANCH\tcode\tapi\tcreated\t<sha>" gives Kind "code", Name "api", Status
                // "created".
                if( line.StartsWith( "BRANCH\t" ) )
                {
                    string[] f = line.Split( '\t' );
                    // Trim drops a trailing carriage return or space left on the commit hash after
                    // the split.
                    this.Context.Created.Add( JObject.FromObject(
                        new { Kind = f[ 1 ], Name = f[ 2 ], Status = f[ 3 ], Sha = f[ 4 ].Trim() } ) );
                }
            }
            return this.Success;
        };

        return stage;
    } // end BranchCreate

    #endregion


    #region Методы IProcessScript

    /// <summary>
    /// These explicit interface members forward directly to the base process, so the process can be
    /// driven through IProcessScript.
    /// </summary>
    JObject IProcessScript.GetContext() => base.GetContext();
    JObject IProcessScript.GetSession() => base.GetSession();
    void IProcessScript.Clear() => base.Clear();
    void IProcessScript.SetResult( StageResult result ) => base.SetResult( result );
    void IProcessScript.SetContext( JObject context ) => base.SetContext( context );
    void IProcessScript.SetSession( JObject session ) => base.SetSession( session );

    #endregion
}
